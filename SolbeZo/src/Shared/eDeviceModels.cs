using System.ComponentModel.DataAnnotations;
using SolbeZo.Abstractions;

namespace SolbeZo.Shared;

/// <summary>
/// Each DeviceType attribute holds type, model name, input and output counts, default IP, default
/// port, a login flag, user name and password.
/// </summary>
public enum eDeviceModels
{
    /// <summary>
    /// Counts of -1 and an empty IP mark a model with no fixed ports or default address.
    /// </summary>
    [DeviceType(eDeviceType.Unknown, "Unknown", -1, -1, "", 0, false, "", "")]
    Unknown = 0,
    [Display(Name = "BL-8x8-HDBT")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-8X8-HDBT", 8, 8, "192.168.1.88", 80, false, "", "")]
    BL8X8HDBT = 1,
    [Display(Name = "BL-PRO-MIX-18x18")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-PRO-MIX-18-18", 18, 18, "192.168.0.80", 4000, false, "", "")]
    BLPROMIX1818 = 2,
    [Display(Name = "BL-PRO-MIX-32x32")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-PRO-MIX-32-32", 32, 32, "192.168.0.80", 4000, false, "", "")]
    BLPROMIX3232 = 3,
    [Display(Name = "BL-4x4-HD20")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-4X4-HD20", 4, 4, "192.168.0.254", 80, false, "", "")]
    BL4x4 = 4,
    [Display(Name = "BL-8x8-HD20")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-8X8-HD20", 8, 8, "192.168.0.254", 80, false, "", "")]
    BL8x8 = 5,
    [Display(Name = "BL-EXT-IP-4KVW")]
    [DeviceType(eDeviceType.IpSwarm, "BL-EXT-IP-4KVW", -1, -1, "", 24, true, "root", "")]
    AST = 6,
    [Display(Name = "BL-8x8-HDBT-HD20")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-8X8-HDBT-HD20", 8, 8, "192.168.1.168", 80, false, "", "")]
    BL8X8HDBTHD20 = 7,
    [Display(Name = "BL-16x16-4K")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-16X16-4K", 16, 16, "192.168.0.100", 5000, false, "", "")]
    BL16X164K = 8,
    [Display(Name = "BL-PRO-MIX-18x18-V2")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-PRO-MIX-18X18-V2", 18, 18, "192.168.0.100", 4000, false, "", "")]
    BLPROMIX1818V2 = 9,
    [Display(Name = "BL-PRO-MIX-40x40-V2")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-PRO-MIX-40X40-V2", 40, 40, "192.168.0.100", 4000, false, "", "")]
    BLPROMIX4040V2 = 10,
    [Display(Name = "BL-16x16")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-16X16", 16, 16, "192.168.0.100", 5000, false, "", "")]
    [ApiVersion(Version = "1.1")]
    BL16X16 = 11,
    [Display(Name = "BL-16x16-HD20-CEC")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-16X16-HD20-CEC", 16, 16, "192.168.1.72", 8000, false, "", "")]
    [ApiVersion(Version = "1.2")]
    BL16X16HD20 = 12,
    [Display(Name = "BL-8x8-HD20-CEC")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-8X8-HD20-CEC", 8, 8, "192.168.1.72", 8000, false, "", "")]
    [ApiVersion(Version = "1.3")]
    BL8X8HD20 = 13,
    [Display(Name = "BL-MOD-PRO-HD20-1616")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-MOD-PRO-HD20-1616", 16, 16, "192.168.1.121", 23, false, "", "")]
    [ApiVersion(Version = "1.3")]
    BLMODPROHD201616 = 14,
    [Display(Name = "BL-4X4-VW-224K-CAT")]
    [DeviceType(eDeviceType.VideoWall, "BL-4X4-VW-224K-CAT", 4, 4, "192.168.1.168", 5000, false, "", "")]
    [ApiVersion(Version = "1.4")]
    BL4X4VW224K = 15,
    /// <summary>
    /// The enum member name differs from the display and model strings, so match by value, not
    /// name.
    /// </summary>
    [Display(Name = "BL-4X4-HD20-A")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-4X4-HD20-A", 4, 4, "192.168.1.168", 23, true, "admin", "admin")]
    [ApiVersion(Version = "1.5")]
    BL4X4HDBTHD22 = 16,
    [Display(Name = "BL-9X9-VW334K")]
    [DeviceType(eDeviceType.VideoWall, "BL-9X9-VW334K-CAT", 9, 9, "192.168.1.168", 5000, false, "", "")]
    [ApiVersion(Version = "1.6")]
    BL9X9VW334K = 17,
    /// <summary>
    /// Attribute order here differs from the others; attribute order has no effect on lookup.
    /// </summary>
    [Display(Name = "BL-PRO-MIX-72x72")]
    [ApiVersion(Version = "2.0")]
    [DeviceType(eDeviceType.MatrixMixer, "BL-PRO-MIX-72-72", 72, 72, "192.168.0.80", 4000, false, "", "")]
    BLPROMIX7272 = 18,
    /// <summary>
    /// The MixProXX driver's models. No member above has their counts (16x16, 10x10, 10x6), so
    /// they are models of their own; address and port are the PRO-MIX family's defaults.
    /// </summary>
    [Display(Name = "MX-1616-TP")]
    [ApiVersion(Version = "2.1")]
    [DeviceType(eDeviceType.MatrixMixer, "MX-1616-TP", 16, 16, "192.168.0.80", 4000, false, "", "")]
    MX1616_TP = 19,
    [Display(Name = "MX-1010-TP")]
    [ApiVersion(Version = "2.1")]
    [DeviceType(eDeviceType.MatrixMixer, "MX-1010-TP", 10, 10, "192.168.0.80", 4000, false, "", "")]
    MX1010_TP = 20,
    [Display(Name = "MX-106-TP")]
    [ApiVersion(Version = "2.1")]
    [DeviceType(eDeviceType.MatrixMixer, "MX-106-TP", 10, 6, "192.168.0.80", 4000, false, "", "")]
    MX106_TP = 21,

    // The names the drivers' [SupportedDevice] attributes and the data use for the models above:
    // aliases, declared after the member they name, so the member keeps its attributes.
    AstGroupDevice = AST,
    /// <summary>BL16X164K's second model: the other 16x16 switcher on UDP port 5000.</summary>
    BL16X16116GHan = BL16X16,
    /// <summary>BLXHD20CEC: the two "-HD20-CEC" switchers, TCP port 8000 (eDisplayModel.CEC names both).</summary>
    MatrixMixerBlxHD20CEC = BL16X16HD20,
    MatrixMixerBlxHD20EP = BL8X8HD20,
    /// <summary>HDBTHD20 (HTTP, 8x8, port 80): BL-8X8-HDBT-HD20.</summary>
    HDBTHD20 = BL8X8HDBTHD20,
    /// <summary>MixHDBT8x8 (HTTP, 8x8, port 80): BL-8X8-HDBT.</summary>
    ZCSE_808 = BL8X8HDBT,
    /// <summary>PROMIXV2: the two BL-PRO-MIX "-V2" switchers on port 4000.</summary>
    PROMIXV2studio = BLPROMIX1818V2,
    PROMIXV2 = BLPROMIX4040V2,
    /// <summary>SXMX (HTTP, port 80; 0404 and 0808 are its 4x4 and 8x8): BL-4X4-HD20, BL-8X8-HD20.</summary>
    SXMX0404 = BL4x4,
    SXMX0808 = BL8x8,
    DntAst = AST,
    Group = AST,
    None = Unknown,
    eVw = BL4X4VW224K,
    ChromeCascader2x2 = BL4X4VW224K,
    QscTSeriesVideowall = BL4X4VW224K,
    eVw3x3 = BL9X9VW334K,
    ChromeCascader3x3 = BL9X9VW334K,
    QscTSeriesWallDisplay = BL9X9VW334K
}


/// <summary>
/// Device category used as the first argument of each DeviceType attribute.
/// </summary>
public enum eDeviceType
{
    Unknown = 0,
    MatrixMixer = 1,
    IpSwarm = 2,
    VideoWall = 3
}
