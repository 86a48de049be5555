using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Data.VideoWall
{
    public enum eVwModeGroups
    {
        /// <summary>
        /// Zero means wall mode is off.
        /// </summary>
        [Display(Name = "Disabled")]
        Disabled = 0,
        [Display(Name = "1x1")]
        _1x1 = 5,
        [Display(Name = "2x2")]
        _2x2 = 6,
        [Display(Name = "4x1")]
        _4x1 = 7,
        [Display(Name = "1x4")]
        _1x4 = 8,
        [Display(Name = "3x2")]
        _3x2 = 9,
        /// <summary>
        /// The group skips 10 and 12, because eVwMode gives those numbers to the second rows.
        /// </summary>
        [Display(Name = "4x2")]
        _4x2 = 11,
        [Display(Name = "4x3")]
        _4x3 = 13,
        [Display(Name = "Wide left + narrow right")]
        Extended_Wide_Left = 16,
        [Display(Name = "Narrow left + wide right")]
        Extended_Wide_Right = 18,
        [Display(Name = "Quadroview")]
        Quadroview = 20,
        /// <summary>
        /// One device showing one picture over its 2x2 outputs (the layout a new cascade starts with).
        /// </summary>
        Single_Extended = _2x2,
    }
}
