namespace SolbeZo.Constants
{
    /// <summary>
    /// Provides button color constants
    /// </summary>
    internal static class ColorsBase
    {
        /// <summary>
        /// Colour as alpha, red, green, blue hex; the FF means fully opaque.
        /// </summary>
        internal const string Default = "#FF2080BF";
        /// <summary>
        /// Plain red, green, blue hex, without the alpha byte.
        /// </summary>
        internal const string Selected = "#000080";
    }
}
