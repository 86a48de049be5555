using SolbeZo.Shared;

namespace SolbeZo.Abstractions;

/// <summary>
/// The preset editor as its page and destination rows see it: the sources each row can pick.
/// </summary>
public interface IAddPresetViewModel
{
    Lazy<TrulyObservableCollection<ISource>> Sources { get; }
}
