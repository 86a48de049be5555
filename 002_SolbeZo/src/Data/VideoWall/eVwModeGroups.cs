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
    }
}
