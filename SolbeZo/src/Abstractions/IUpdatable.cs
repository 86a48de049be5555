/*
 * Declares refreshing an object's state from a model of type T.
 */
namespace SolbeZo.Abstractions
{
    public interface IUpdatable<T>
    {
        void UpdateFromModel(T model);
    }
}
