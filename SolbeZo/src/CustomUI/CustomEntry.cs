/*
 * Entry subclass that adds no members or behavior beyond the base constructor.
 */
using Microsoft.Maui.Controls;

namespace SolbeZo.CustomUI
{
    public class CustomEntry : Entry
    {
        public CustomEntry() : base()
        {
        }
    }
}
