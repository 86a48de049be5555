/*
 * Thin horizontal rule: a dark gray BoxView one unit high that sits at the bottom of its slot and
 * stretches across the full width.
 */
using Microsoft.Maui.Graphics;

namespace SolbeZo.CustomUI
{
    public class Separator : BoxView
    {
        public Separator() : base()
        {
            HeightRequest = 1;
            Color = Colors.DarkGray;
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.End;
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
        }
    }
}
