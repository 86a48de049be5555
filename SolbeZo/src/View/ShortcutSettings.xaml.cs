/*
 * Code-behind for a MAUI page that compiles its XAML, exposes its binding context as a typed view
 * model, and receives drag and drop events from a collection.
 */
using System.ComponentModel.DataAnnotations;
using SolbeZo.ViewModel;
using Microsoft.Maui.Controls.Xaml;


namespace SolbeZo.View 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShortcutSettings
    {
        public ShortcutSettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The `as` cast yields null when BindingContext is unset or of another type, so callers
        /// must check for null.
        /// </summary>
        public ShortcutSettingsViewModel ViewModel => BindingContext as ShortcutSettingsViewModel;

        private void DragGestureRecognizer_DragStarting_Collection(object sender, Microsoft.Maui.Controls.DragStartingEventArgs e)
        {

        }

        private void DropGestureRecognizer_Drop_Collection(object sender, Microsoft.Maui.Controls.DropEventArgs e)
        {
            // Marks the drop as handled, so the platform does not go on to apply its own
            // processing to it.
            e.Handled = true;
        }
    }
}
