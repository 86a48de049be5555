// Stand-in for the platform's named font sizes (what Device.GetNamedSize asks the platform for),
// registered by StandInDispatcher.Install(). The sizes are Android's, in device-independent units.
using Microsoft.Maui.Controls.Internals;

namespace SolbeZo.Platform;

#pragma warning disable CS0612, CS0618 // NamedSize is obsolete but is what the service answers
public sealed class StandInFontNamedSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Body => 16,
        NamedSize.Header => 96,
        NamedSize.Title => 24,
        NamedSize.Subtitle => 16,
        NamedSize.Caption => 12,
        _ => 14,
    };
}
