/*
 * Code-behind for a XAML view; its constructor builds the markup-declared layout.
 */
using SolbeZo.ViewModel.AST.Settings;

namespace SolbeZo.View.AST.Settings
{
    public partial class EditVideowallEndpointView
    {
        public EditVideowallEndpointView()
        {
            InitializeComponent();
        }
    }
}
