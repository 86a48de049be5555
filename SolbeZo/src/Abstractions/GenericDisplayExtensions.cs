/*
 * Adds a power toggle to displays, requesting the opposite of the current State through SetPower.
 */
using SolbeZo.Abstractions;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal static class GenericDisplayExtensions
    {
        public static Task<bool> TogglePower(this IGenericDisplay display, CancellationToken ct)
        {
            return display.SetPower(!display.State, ct);
        }
    }
}
