/*
 * Code-behind for a XAML page whose markup is compiled rather than parsed at runtime.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Xaml;

namespace SolbeZo.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PinCodePage
{
    public PinCodePage()
    {
        // Builds the page's controls from its XAML markup.
        InitializeComponent();
    }
}
