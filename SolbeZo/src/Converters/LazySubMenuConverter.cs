using SolbeZo.ViewModel;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Unwraps the lazy sub-menu entries of a page's MenuItems.
    /// </summary>
    public class LazySubMenuConverter : LazyConverter<IEnumerable<SubMenuItem>> { }
}
