using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Shared;

public enum eDisplayModel
{
    [Display(Name = "Unknown")]
    Unknown = 0,
    [Display(Name = "BL-VWD-1")]
    [SupportedDevice(eDeviceModels.AST)]
    LG494KVW = 1,
    [Display(Name = "CEC")]
    [SupportedDevice(eDeviceModels.BL16X16HD20, eDeviceModels.BL8X8HD20)]
    CEC = 2,

    // Names the display drivers and ConstructDisplay use: aliases of the members above.
    /// <summary>LG494KVW's attribute name.</summary>
    LG_KVW49 = LG494KVW,
    /// <summary>CecDisplay's attribute name.</summary>
    CecDisplay = CEC,
    /// <summary>The name ConstructDisplay builds a CecDisplay for.</summary>
    Display = CEC,
}
