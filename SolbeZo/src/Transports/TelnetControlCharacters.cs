namespace SolbeZo.Transports;

/// <summary>
/// Text the Telnet devices frame their lines and prompts with; constants, so drivers can build
/// their own constants from them.
/// </summary>
internal static class TelnetControlCharacters
{
    /// <summary>Ends every line, sent and received.</summary>
    public const string CrLf = "\r\n";

    /// <summary>Ends a login step ("login:", "Password:").</summary>
    public const string Colon = ":";
}
