/*
 * Position comes in two forms: a read-only getter and a settable interface that redeclares both
 * coordinates.
 */
namespace SolbeZo.Shared;

public interface IWithPositionGetter
{
    int PositionX { get; }
    int PositionY { get; }
}

public interface IWithPosition : IWithPositionGetter
{
    new int PositionX { get; set; }
    new int PositionY { get; set; }
}
