/*
 * Holds glyph strings for one icon font, the family name and font file that go with it, and two
 * image sources built lazily from those glyphs.
 */
using System;
using Microsoft.Maui.Controls;

namespace SolbeZo.Styles {
    public static class FontIcons
    {
        /// <summary>
        /// Every glyph below shows as its icon only when rendered with this family; both image
        /// sources use it.
        /// </summary>
        public const string FontFamily          = "Material";
        public const string FontFile            = "MaterialIcons-Regular.ttf";
        /// <summary>
        /// Each glyph is a single character of the icon font, not readable text.
        /// </summary>
        public const string Settings            = "\ue8b8";
        public const string Shortcut            = "\ueae4";
        public const string Refresh             = "\ue86a";
        public const string Signout             = "\ue9ba";
        public const string Pincode             = "\uf042";
        public const string Add                 = "\ue148";
        public const string Remove                 = "\ue14a";
        public const string Next                = "\ue409";
        public const string Check               = "\ue876";
        public const string Info                = "\ue88f";
        public const string Save                = "\ue161";
        public const string DisplayOff          = "\ue99d";
        public const string DisplayOn           = "\ue30c";
        public const string Route               = "\uf184";
        public const string Preset              = "\ue0e2";
        public const string Dvr                 = "\ue1b2";
        /// <summary>
        /// Lazy builds the FontImageSource on the first Value access and returns that same instance
        /// afterwards, so all users share one object.
        /// </summary>
        public static Lazy<FontImageSource> CheckImageSource = new Lazy<FontImageSource>(() => new FontImageSource
        {
            Glyph = Check,
            FontFamily = FontFamily,
        });
        /// <summary>
        /// Built the same way as CheckImageSource, pairing Next with FontFamily.
        /// </summary>
        public static Lazy<FontImageSource> NextImageSource = new Lazy<FontImageSource>(() => new FontImageSource
        {
            Glyph = Next,
            FontFamily = FontFamily,
        });
    }
}
