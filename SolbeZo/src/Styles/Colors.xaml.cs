/*
 * Loads this resource dictionary's XAML-defined entries on construction via InitializeComponent.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace SolbeZo.Styles;

public sealed partial class Colors : ResourceDictionary
{
    public Colors()
    {
        InitializeComponent();
    }
}
