/*
 * Exposes Online together with HasOnlineProperty, both read-only flags.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithOnline
    {
        bool HasOnlineProperty { get; }
        bool Online { get; }
    }
}
