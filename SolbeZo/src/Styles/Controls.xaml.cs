/*
 * Backs a XAML resource dictionary whose entries come from its paired markup at construction.
 */
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls;
namespace SolbeZo.Styles
{
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Styles/Controls.xaml")]
    public sealed partial class Controls : ResourceDictionary
    {
        public Controls()
        {
            // Loads the paired XAML entries into this dictionary; without it the dictionary stays
            // empty.
            InitializeComponent();
        }
    }
}
