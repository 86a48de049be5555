// Stand-in for Prism.Common (Prism.Maui): the parameters base, the per-page IPageAccessor, the
// IWindowManager that holds the app's window, and UriParsingHelper. There is no screen: the window
// is a MAUI Window attached to the Application (so MAUI raises Appearing/Disappearing itself).
using System.Globalization;

namespace Prism.Common;

public interface IParameters
{
    /// <summary>Adds an entry; an existing key is not replaced and does not throw (the first one wins on read).</summary>
    void Add(string key, object value);
    bool ContainsKey(string key);
    int Count { get; }
    IEnumerable<string> Keys { get; }
    /// <summary>The value converted to T (query-string text such as "true" converts); default(T) when missing.</summary>
    T GetValue<T>(string key);
    bool TryGetValue<T>(string key, out T value);
}

/// <summary>The page a navigation scope belongs to (scoped: one per navigated page).</summary>
public interface IPageAccessor
{
    Page? Page { get; set; }
}

public sealed class PageAccessor : IPageAccessor
{
    public Page? Page { get; set; }
}

/// <summary>Holds the app's open windows; navigation uses the current one.</summary>
public interface IWindowManager
{
    IReadOnlyList<Window> Windows { get; }
    Window? Current { get; }
    void OpenWindow(Window window);
}

public sealed class WindowManager : IWindowManager
{
    private readonly List<Window> _windows = new();
    private readonly IServiceProvider? _services;
    private readonly List<Action> _deferred = new();
    private int _navigationDepth;

    public WindowManager(IServiceProvider? services = null)
    {
        _services = services;
    }

    public IReadOnlyList<Window> Windows
    {
        get { lock (_windows) return _windows.ToArray(); }
    }

    public Window? Current
    {
        get { lock (_windows) return _windows.Count == 0 ? null : _windows[^1]; }
    }

    public void OpenWindow(Window window)
    {
        lock (_windows)
        {
            if (!_windows.Contains(window))
                _windows.Add(window);
        }
    }

    /// <summary>
    /// The current window, or a new one made the way a platform makes it: through the app's
    /// IApplication.CreateWindow, so the window belongs to the Application and MAUI raises the
    /// pages' Appearing/Disappearing. Without an app, a bare Application stands in.
    /// </summary>
    internal Window EnsureWindow()
    {
        if (Current is { } current)
            return current;
        var app = _services?.GetService(typeof(IApplication)) as IApplication
            ?? Application.Current as IApplication
            ?? new HostApplication();
        var window = (Window)app.CreateWindow(null);
        OpenWindow(window);
        // As a platform does once the window exists: the application gets its start.
        ((IWindow)window).Created();
        return window;
    }

    private sealed class HostApplication : Application
    {
        protected override Window CreateWindow(IActivationState? activationState) => new();
    }

    // Page lifecycle calls (IPageLifecycleAware) raised while a navigation runs wait until the
    // outermost navigation has finished (after OnNavigatedTo), as on a device where the page
    // appears once the push is done. Outside a navigation they run at once.
    internal void BeginNavigation()
    {
        lock (_deferred) _navigationDepth++;
    }

    internal void EndNavigation()
    {
        Action[] pending;
        lock (_deferred)
        {
            if (--_navigationDepth > 0)
                return;
            pending = _deferred.ToArray();
            _deferred.Clear();
        }
        foreach (var action in pending)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"Page lifecycle handler failed: {e}");
            }
        }
    }

    internal void RunOrDefer(Action action)
    {
        lock (_deferred)
        {
            if (_navigationDepth > 0)
            {
                _deferred.Add(action);
                return;
            }
        }
        action();
    }
}

public static class UriParsingHelper
{
    private const string RemovePage = "__RemovePage";

    /// <summary>"/A/B" becomes an absolute URI, anything else a relative one.</summary>
    public static Uri Parse(string uri) =>
        uri.StartsWith('/') ? new Uri("http://localhost" + uri, UriKind.Absolute) : new Uri(uri, UriKind.RelativeOrAbsolute);

    /// <summary>The segments of a navigation URI; each "../" becomes a "__RemovePage" segment.</summary>
    public static Queue<string> GetUriSegments(Uri uri)
    {
        var text = uri.IsAbsoluteUri ? uri.OriginalString[uri.GetLeftPart(UriPartial.Authority).Length..] : uri.OriginalString;
        var segments = new Queue<string>();
        foreach (var part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..")
                segments.Enqueue(RemovePage);
            else if (part != ".")
                segments.Enqueue(part);
        }
        return segments;
    }

    public static string GetSegmentName(string segment)
    {
        var query = segment.IndexOf('?');
        return query < 0 ? segment : segment[..query];
    }

    /// <summary>The query of one segment ("Route?key=value&amp;other=1") as parameters.</summary>
    public static Prism.Navigation.INavigationParameters GetSegmentParameters(string segment)
    {
        var parameters = new Prism.Navigation.NavigationParameters();
        var query = segment.IndexOf('?');
        if (query < 0)
            return parameters;
        foreach (var pair in segment[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(equals < 0 ? pair : pair[..equals]);
            var value = equals < 0 ? string.Empty : Uri.UnescapeDataString(pair[(equals + 1)..]);
            parameters.Add(key, value);
        }
        return parameters;
    }
}

internal static class ParameterConversion
{
    public static bool TryConvert<T>(object? value, out T result)
    {
        result = default!;
        if (value is T typed)
        {
            result = typed;
            return true;
        }
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (value is null)
            return !typeof(T).IsValueType || target != typeof(T);
        try
        {
            if (target.IsEnum)
            {
                if (value is string text && Enum.TryParse(target, text, true, out var parsed))
                {
                    result = (T)parsed!;
                    return true;
                }
                if (value is IConvertible && value is not string)
                {
                    result = (T)Enum.ToObject(target, value);
                    return true;
                }
                return false;
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            {
                result = (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                return true;
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
        }
        return false;
    }
}
