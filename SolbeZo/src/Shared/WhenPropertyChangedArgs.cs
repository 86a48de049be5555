/*
 * Pairs a typed sender with the name of its changed property, as emitted by the Ext observables.
 */
namespace SolbeZo.Shared;

public record WhenPropertyChangedArgs<T>
{
    public T Sender { get; }
    public string PropertyName { get; }

    public WhenPropertyChangedArgs(T sender, string propertyName)
    {
        Sender = sender;
        PropertyName = propertyName;
    }
}
