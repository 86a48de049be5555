namespace SolbeZo.Abstractions;

internal interface IWithMultipleRows
{
    /// <summary>
    /// Horizontal input count
    /// </summary>
    short HorCount { get; }
    /// <summary>
    /// Vertical input count.
    /// </summary>
    short VertCount { get; }
}
