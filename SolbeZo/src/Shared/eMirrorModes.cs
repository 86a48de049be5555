/*
 * Picture orientation modes. Normal through Rotate180 take 0 to 3, while Unknown uses 5, so it
 * matches none of them.
 */
using System.ComponentModel.DataAnnotations;
using SolbeZo.Abstractions;

namespace SolbeZo.Shared;

public enum eMirrorModes
{
    [Display(Name = "Unknown")]
    Unknown = 5,
    [Display(Name = "Normal")]
    Normal = 0,
    [Display(Name = "Horizontal")]
    HorizontalMirror = 1,
    [Display(Name = "Vertical")]
    VerticalMirror = 2,
    [Display(Name = "Rotate 180°")]
    Rotate180 = 3
}
