namespace SolbeZo.Abstractions
{
    public interface IViewModelBase<T> : IViewModelBase
    {
        T Model { get; }
    }
}
