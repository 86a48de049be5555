/*
 * View-model contracts for a connector button that also reports whether it is online.
 */
namespace SolbeZo.Abstractions
{
    public interface IConnectorViewModel : IViewModelBase, IConnectorBase, IWithOnline
    {
    }

    public interface IConnectorViewModel<T> : IConnectorViewModel, IViewModelBase<T>
    {
    }
}
