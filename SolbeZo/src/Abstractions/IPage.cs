/*
 * Ties a page to the view model it shows, exposed as Model.
 */
namespace SolbeZo.Abstractions
{
    internal interface IPage<TViewModel> where TViewModel : IViewModelBase
    {
        TViewModel Model { get; }
    }
}
