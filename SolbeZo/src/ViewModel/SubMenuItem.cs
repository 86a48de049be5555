/*
 * Describes one sub-menu entry as a label, an icon and a command, and all three must be set when
 * it is created.
 */
using System.Windows.Input;
using SolbeZo.Abstractions;

namespace SolbeZo.ViewModel;

public record struct SubMenuItem
{
    public required string Text { get; set; }
    public required string Icon { get; set; }
    public required ICommand Command { get; set; }
}
