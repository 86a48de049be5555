/*
 * Lists videowall layout modes, with display names for picking a device or a row within each
 * layout. Values start at 5, and each layout's first entry shares its value with eVwModeGroups, so
 * _3x2_1 and _4x2_1 are 9 and 11, like _3x2 and _4x2 there.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Data.VideoWall
{
    public enum eVwMode
    {
        [Display(Name = "Select device")]
        _1x1 = 5,
        [Display(Name = "Select device")]
        _2x2 = 6,
        [Display(Name = "Select device")]
        _4x1 = 7,
        [Display(Name = "Select device")]
        _1x4 = 8,
        /// <summary>
        /// A layout's row entries are consecutive, from its group value up to that value plus rows
        /// minus one; 4x3 spans 13 to 15.
        /// </summary>
        [Display(Name = "First row")]
        _3x2_1 = 9,
        [Display(Name = "Second row")]
        _3x2_2 = 10,
        [Display(Name = "First row")]
        _4x2_1 = 11,
        [Display(Name = "Second row")]
        _4x2_2 = 12,
        [Display(Name = "First row")]
        _4x3_1 = 13,
        [Display(Name = "Second row")]
        _4x3_2 = 14,
        [Display(Name = "Third row")]
        _4x3_3 = 15,
        /// <summary>
        /// The two-device and three-device layouts of eVwModeGroups, numbered as the rows are.
        /// </summary>
        [Display(Name = "Wide left")]
        Extended_Wide_Left = 16,
        [Display(Name = "Narrow right")]
        Extended_Narrow_Right = 17,
        [Display(Name = "Wide right")]
        Extended_Wide_Right = 18,
        [Display(Name = "Narrow left")]
        Extended_Narrow_Left = 19,
        [Display(Name = "First view")]
        Quadrolview = 20,
        [Display(Name = "Second view")]
        Quadrolview_2 = 21,
        [Display(Name = "Third view")]
        Quadrolview_3 = 22,
    }
}
