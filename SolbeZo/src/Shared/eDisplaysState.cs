/*
 * Power state of all displays. Each Display name is the action to offer next, so AllOff and
 * PartiallyOn both read "Turn all displays on".
 */
using SolbeZo.Abstractions;
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Shared;

public enum eDisplaysState
{
    [Display(Name = "Unknown")]
    Unknown = 0,
    [Display(Name = "Turn all displays on")]
    AllOff = 1,
    [Display(Name = "Turn all displays off")]
    AllOn = 2,
    [Display(Name = "Turn all displays on")]
    PartiallyOn = 3,
}
