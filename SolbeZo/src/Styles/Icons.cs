using Microsoft.Maui.Controls;

namespace SolbeZo.Styles {

    /// <summary> Icons provides resource dictionary of static images that is available throughout the app. </summary>
	public sealed partial class Icons : ResourceDictionary
	{
		/// <summary>
		/// Loads the XAML that defines the app-wide logo, routing and toolbar icons.
		/// </summary>
		public Icons() => InitializeComponent();
	}
}
