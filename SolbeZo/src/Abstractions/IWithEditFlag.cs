/*
 * Exposes a read-only flag telling whether the view model is in edit mode.
 */
namespace SolbeZo.Abstractions;

internal interface IWithEditFlag
{
    bool IsEdit { get; }
}
