namespace SolbeZo.Abstractions
{
    public interface IConnectorViewModel : IViewModelBase, IConnectorBase
    {
    }

    public interface IConnectorViewModel<T> : IConnectorViewModel, IViewModelBase<T>
    {
    }
}
