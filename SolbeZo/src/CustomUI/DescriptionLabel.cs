/*
 * Label subclass whose constructors set the initial Text, which is empty unless given.
 */
namespace SolbeZo.CustomUI
{
    public class DescriptionLabel : Label
    {
        public DescriptionLabel() : this(string.Empty)
        { }

        public DescriptionLabel(string text = "")
        {

            Text = text;
        }
    }
}
