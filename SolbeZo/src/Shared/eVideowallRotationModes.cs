/*
 * Wall rotation choices, with values in steps of three: 0, 3, 6.
 */
using System.ComponentModel.DataAnnotations;
using SolbeZo.Abstractions;

namespace SolbeZo.Shared;

public enum eVideowallRotationModes
{
    [Display(Name = "0°")]
    ang_0 = 0,
    [Display(Name = "180°")]
    ang_180 = 3,
    [Display(Name = "270°")]
    ang_270 = 6,
}
