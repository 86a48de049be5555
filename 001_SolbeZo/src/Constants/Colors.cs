namespace SolbeZo.Constants
{
    /// <summary>
    /// Button colours as MAUI colours.
    /// </summary>
    public static class Colors
    {
        public static Color Default { get; } = Color.FromArgb(ColorsBase.Default);
    }
}
