/*
 * Code-behind for a MAUI page whose layout is declared in compiled XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SolbeZo.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddDisplayView : ContentPage
    {
        public AddDisplayView()
        {
            // Builds the XAML-declared controls; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
