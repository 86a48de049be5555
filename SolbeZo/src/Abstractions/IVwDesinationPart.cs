/*
 * A destination that also carries the id of its video wall.
 */
namespace SolbeZo.Abstractions;

internal interface IVwDesinationPart: IDestination, IEquatable<IVwDesinationPart>
{
    string VideowallId { get; }
}
