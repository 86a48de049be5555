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
    CEC = 2
}
