/*
 * Extends Prism's page navigation, which takes one URI segment off the queue per call and
 * dispatches on the type of the current page. It adds a "__RemovePage" segment that is handled
 * before any page-type dispatch. It also decides per segment whether navigation is modal and
 * animated, with the navigation parameters overriding the segment's own query values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Maui.Controls.Shapes;

using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;

namespace SolbeZo.Services;

public class CustomPageNavigationService : PageNavigationService
{
    /// <summary>
    /// Matched exactly against the dequeued segment name.
    /// </summary>
    internal const string RemovePageSegment = "__RemovePage";

    public CustomPageNavigationService(IContainerProvider container, IWindowManager windowManager, IEventAggregator eventAggregator, IPageAccessor pageAccessor)
        : base(container, windowManager, eventAggregator, pageAccessor)
    {

    }
    protected override Task ProcessNavigation(Page currentPage, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated)
    {
        // An empty queue ends the recursive chain of segment processing.
        if (segments.Count == 0)
        {
            return Task.CompletedTask;
        }
        var segmentName = segments.Dequeue();
        var segmentParameters = UriParsingHelper.GetSegmentParameters(segmentName);
        // A navigation parameter takes precedence over the same key in the segment's query.
        if (parameters.ContainsKey("useModalNavigation"))
            useModalNavigation = parameters.GetValue<bool>("useModalNavigation");
        else
            useModalNavigation = segmentParameters.GetValue<bool>("useModalNavigation");

        // Forces modal navigation when there is no NavigationPage to push onto. That is the case
        // when the page has no NavigationPage parent and is either not a FlyoutPage or is the
        // flyout pane of its FlyoutPage parent.
        if (!useModalNavigation.Value && !HasNavigationPageParent(currentPage, out _) && ((currentPage is not FlyoutPage) || (currentPage.Parent is FlyoutPage flyout && flyout.Flyout == currentPage)))
            useModalNavigation = true;
        // A parameter value wins. Otherwise the segment's value is used, defaulting to true when
        // the segment has no "animated" key; for example, "Page?animated=false" gives false.
        animated = !parameters.ContainsKey("animated") ? !segmentParameters.ContainsKey("animated") || segmentParameters.GetValue<bool>("animated") : parameters.GetValue<bool>("animated");
        // Checked before the null and page-type checks, so a removal segment is handled whatever
        // the current page is.
        if (segmentName == RemovePageSegment)
            return ProcessNavigationForRemovePageSegments(currentPage, segmentName, segments, parameters, useModalNavigation, animated);
        if (currentPage == null)
            return ProcessNavigationForRootPage(segmentName, segments, parameters, useModalNavigation, animated);
        if (currentPage is ContentPage)
            return ProcessNavigationForContentPage(currentPage, segmentName, segments, parameters, useModalNavigation, animated);
        if (currentPage is NavigationPage navigationPage)
            return ProcessNavigationForNavigationPage(navigationPage, segmentName, segments, parameters, useModalNavigation, animated);
        if (currentPage is TabbedPage tabbedPage)
            return ProcessNavigationForTabbedPage(tabbedPage, segmentName, segments, parameters, useModalNavigation, animated);
        return currentPage is FlyoutPage flyoutPage ? ProcessNavigationForFlyoutPage(flyoutPage, segmentName, segments, parameters, useModalNavigation, animated) : Task.CompletedTask;
    }

    /// <summary>
    /// Looks only at the direct parent and, when that parent is a TabbedPage, at its parent. A
    /// ContentPage in a tab inside a NavigationPage therefore yields the outer NavigationPage, and
    /// a null page yields false.
    /// </summary>
    internal static bool HasNavigationPageParent(Page page, out NavigationPage navigationPage)
    {
        if (page?.Parent != null)
        {
            if (page.Parent is NavigationPage parentNavigationPage)
            {
                navigationPage = parentNavigationPage;
                return true;
            }
            if (page.Parent is TabbedPage && page.Parent?.Parent is NavigationPage outerNavigationPage)
            {
                navigationPage = outerNavigationPage;
                return true;
            }
        }
        navigationPage = null;
        return false;
    }
}
