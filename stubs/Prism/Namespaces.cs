// Stand-ins for the small Prism.Maui namespaces the app names: Prism.Events (IEventAggregator, a
// constructor dependency only), Prism.Modularity (IModule), Prism.AppModel (IPageLifecycleAware),
// Prism.Controls (PrismNavigationPage, the page made for a "NavigationPage" segment), and
// Prism.Commands / Prism.Mvvm, which the app imports but uses nothing from (one marker type each
// keeps the namespace present). Also the XAML namespace http://prismlibrary.com.
[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism.Navigation")]
[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism.Controls")]

namespace Prism.Events
{
    public interface IEventAggregator
    {
    }

    public sealed class EventAggregator : IEventAggregator
    {
    }
}

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry);
        void OnInitialized(Prism.Ioc.IContainerProvider containerProvider);
    }
}

namespace Prism.AppModel
{
    /// <summary>Raised on a navigated page and its view model from the page's Appearing/Disappearing.</summary>
    public interface IPageLifecycleAware
    {
        void OnAppearing();
        void OnDisappearing();
    }
}

namespace Prism.Controls
{
    public class PrismNavigationPage : NavigationPage
    {
        public PrismNavigationPage()
        {
        }

        public PrismNavigationPage(Page root) : base(root)
        {
        }

        /// <summary>
        /// The platform's back button: the page on top goes back through its own navigation service, so
        /// the pages get their navigation events.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage.SendBackButtonPressed() || Navigation.NavigationStack.Count < 2)
                return base.OnBackButtonPressed();
            Prism.Navigation.PageNavigationService.NavigationOf(CurrentPage)?.GoBackAsync(new Prism.Navigation.NavigationParameters());
            return true;
        }
    }
}

namespace Prism.Commands
{
    /// <summary>Marker: the app imports Prism.Commands but uses none of its types.</summary>
    public static class PrismCommandsNamespace
    {
    }
}

namespace Prism.Mvvm
{
    /// <summary>Marker: the app imports Prism.Mvvm but uses none of its types.</summary>
    public static class PrismMvvmNamespace
    {
    }
}
