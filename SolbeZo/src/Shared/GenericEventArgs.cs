namespace SolbeZo.Shared;

/// <summary>
/// Event used to trigger when model is specified
/// </summary>
public class GenericEventArgs<T> : EventArgs
    where T : class
{
    /// <summary>
    /// Readonly field set once by the constructor.
    /// </summary>
    public readonly T Args;

    public GenericEventArgs(T Args) => this.Args = Args;
}
