/*
 * Base for view models that can refresh themselves in place from a new model instance of type T.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.ViewModel;

public abstract class UpdatableViewModelBase<T> : ViewModelBase<T>, IUpdatable<T>
{
    public abstract void UpdateFromModel(T model);
}
