namespace SolbeZo.Shared
{
    /// <summary>
    /// This is the prefix for AST3 devices
    /// </summary>
    public static class AstPrefix
    {
        /// <summary>
        /// Rx and Tx are built from this prefix, e.g. "ast3-client" and "ast3-gateway".
        /// </summary>
        public static string Global => "ast3-";
        public static string Rx => Global + "client";
        public static string Tx => Global + "gateway";

        /// <summary>
        /// Hardcoded fix for old DHCP hostnames
        /// </summary>
        public static string TransformHostnameToName(string hostname) =>
            hostname.StartsWith(AstPrefix.Rx)
                ? hostname.Replace(AstPrefix.Rx, "RX-")
                : hostname.StartsWith(AstPrefix.Tx)
                    ? hostname.Replace(AstPrefix.Tx, "TX-")
                    : hostname;
    }
}
