/*
 * Lists 3x3 wall layout modes with display names, with Disabled at 0 and the layouts numbered 10
 * through 29 without gaps.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Data.VideoWall
{
    public enum eVwMode3x3
    {
        [Display(Name = "Disabled")]
        Disabled = 0,
        /// <summary>
        /// Every layout has Select device as its display name, so only the member name and value
        /// tell layouts apart.
        /// </summary>
        [Display(Name = "Select device")]
        _3x3 = 10,
        [Display(Name = "Select device")]
        _3x2_U = 11,
        [Display(Name = "Select device")]
        _3x2_D = 12,
        [Display(Name = "Select device")]
        _2x2_LU = 13,
        [Display(Name = "Select device")]
        _2x2_RU = 14,
        [Display(Name = "Select device")]
        _2x2_LD = 15,
        [Display(Name = "Select device")]
        _2x2_RD = 16,
        [Display(Name = "Select device")]
        _3x1_U = 17,
        [Display(Name = "Select device")]
        _1x3_L = 18,

        /// <summary>
        /// Values overlap those of eVwMode; 10 is _3x3 here but _3x2_2 there, so a number alone
        /// does not identify its enum.
        /// </summary>
        [Display(Name = "Select device")]
        _3x1_3x2 = 19,

        [Display(Name = "Select device")]
        _1x3_2x3 = 20,

        [Display(Name = "Select device")]
        _3x1_U_2x2_L3 = 21,

        [Display(Name = "Select device")]
        _1x3_L_2x2_U = 22,

        [Display(Name = "Select device")]
        _3x1x3 = 23,

        [Display(Name = "Select device")]
        _1x3x3 = 24,

        [Display(Name = "Select device")]
        _1x3_2x1x3 = 25,

        [Display(Name = "Select device")]
        _1x2x3_3x1 = 26,

        [Display(Name = "Select device")]
        Splicing1 = 27,

        [Display(Name = "Select device")]
        Splicing2 = 28,

        [Display(Name = "Select device")]
        Splicing3 = 29,
    }
}
