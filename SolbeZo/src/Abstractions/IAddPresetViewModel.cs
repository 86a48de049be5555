using SolbeZo.Shared;

namespace SolbeZo.Abstractions;

/// <summary>
/// The page that saves a routing as a preset: the device's sources each destination can pick from.
/// </summary>
public interface IAddPresetViewModel
{
    Lazy<TrulyObservableCollection<ISource>> Sources { get; }
}
