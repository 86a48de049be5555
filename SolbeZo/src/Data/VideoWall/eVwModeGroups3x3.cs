/*
 * Display layouts for a 3x3 video wall, each with a Display name shown to users. Disabled is 0,
 * and the layouts run from 10 to 29 with no gaps: the whole 3x3, then the splits, then three
 * splicing presets. Single is an alias that shares the value 10 with _3x3.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Data.VideoWall;

public enum eVwModeGroups3x3
{
    [Display(Name = "Disabled")]
    Disabled = 0,
    /// <summary>
    /// Single has the same value, so Enum.GetName or ToString on 10 may return either name.
    /// </summary>
    [Display(Name = "3x3")]
    _3x3 = 10,
    [Display(Name = "3x2 UP")]
    _3x2_U = 11,
    [Display(Name = "3x2 DOWN")]
    _3x2_D = 12,
    [Display(Name = "2x2 LEFT UPPER")]
    _2x2_LU = 13,
    [Display(Name = "2x2 RIGHT UPPER")]
    _2x2_RU = 14,
    [Display(Name = "2x2 LEFT LOWER")]
    _2x2_LD = 15,
    [Display(Name = "2x2 RIGHT LOWER")]
    _2x2_RD = 16,
    [Display(Name = "3x1 LEFT")]
    _3x1_U = 17,
    [Display(Name = "1x3 LEFT")]
    _1x3_L = 18,
    [Display(Name = "3x1 + 3x2")]
    _3x1_3x2 = 19,
    [Display(Name = "1x3 + 2x3")]
    _1x3_2x3 = 20,
    [Display(Name = "3x1 UP + 2x2 LOWER LEFT")]
    _3x1_U_2x2_L3 = 21,
    [Display(Name = "1x3 LEFT + 2x2 UPPER RIGHT")]
    _1x2_L_2x2_U = 22,
    [Display(Name = "3x1x3")]
    _3x1x3 = 23,
    [Display(Name = "1x3x3")]
    _1x3x3 = 24,
    [Display(Name = "1x3 + 2x1x3")]
    _1x3_2x1x3 = 25,
    [Display(Name = "1x2x4 + 3x1")]
    _1x2x3_3x1 = 26,
    [Display(Name = "Splicing 1")]
    Splicing1 = 27,
    [Display(Name = "Splicing 2")]
    Splicing2 = 28,
    [Display(Name = "Splicing 3")]
    Splicing3 = 29,
    /// <summary>
    /// One device showing one picture over the whole 3x3 (the layout a new cascade starts with).
    /// </summary>
    Single = _3x3,
}
