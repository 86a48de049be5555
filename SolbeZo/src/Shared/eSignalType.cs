/*
 * Signal kinds a route carries. Many aliases share values: Audio is 1, Video is 2, and AudioVideo
 * and All are 3. Control (9) is marked obsolete.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Shared;

public enum eSignalType
{
    Unknown = 0,
    A = 1,
    V = 2,
    AV = 3,
    USB = 4,
    IR = 5,
    Serial = 6,
    GPIO = 7,
    CEC = 8,
    Undefined = Unknown,
    Audio = A,
    Video = V,
    AudioVideo = AV,
    Audio_Video = AV,
    Audio_and_Video = AV,
    All = AV,
    SerialControl = Serial,
    [Obsolete]
    Control = 9,
    Com = 10,
    Ps2 = 11
}
