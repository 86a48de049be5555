/*
 * Exposes a settable integer shortcut id.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithShortcut
    {
        int ShortcutId { get; set; }
    }
}
