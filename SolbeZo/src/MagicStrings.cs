namespace SolbeZo
{
    /// <summary>
    /// Contains magical strings
    /// </summary>
    public static class MagicStrings
    {
        /// <summary>
        /// Name of the query or header key that carries the API version.
        /// </summary>
        public const string ApiVersion = "api-version";
        /// <summary>
        /// Version sent when the caller names none.
        /// </summary>
        public const string DefaultVersion = "1.0";
    }
}
