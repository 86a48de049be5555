using SolbeZo.Abstractions;

namespace SolbeZo.Devices.Displays;

#nullable enable

/// <summary>
/// Defines methods to set the power status of a display using a LG 49KVW device
/// </summary>
internal class LG494KVWCommander : IGenericDisplayCommander
{
    /// <summary>
    /// address of device
    /// </summary>
    public byte Address1 { get; set; } = 17;
    /// <summary>
    /// address of device
    /// </summary>
    public byte Address2 { get; set; } = 17;
    public byte[] EndOfLine { get; } = [170];
    public byte[] SetPower(bool state)
    {
        // Six-byte frame: header, two address bytes, command 0x10, 1 for on or 0 for off, then the
        // suffix. For example, power on with default addresses is D5 11 11 10 01 AA.
        return [header, Address1, Address2, 0x10, (byte)(state ? 1 : 0), suffix];
    }

    static byte header = 0xd5;  //set command
    /// <summary>
    /// Same value as EndOfLine (170 is 0xAA).
    /// </summary>
    static byte suffix = 0xAA;
}
