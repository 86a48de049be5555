/*
 * Resource dictionary whose entries InitializeComponent loads when it is constructed.
 */
using Microsoft.Maui.Controls;

namespace SolbeZo.Styles
{
	public sealed partial class Converters : ResourceDictionary
	{
		public Converters() => InitializeComponent();
	}
}
