using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel;

/// <summary>
/// A named button placed at a cell of a grid.
/// </summary>
public interface IGridButtonViewModel : IViewModelBase, IWithId, IWithPositionGetter
{
    string Name { get; }
}
