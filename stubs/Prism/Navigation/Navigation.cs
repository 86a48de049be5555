// Stand-in for Prism.Navigation (Prism.Maui): navigation parameters and mode, the navigation
// service interface with its tuple-taking extensions, the navigation result, the lifecycle
// interfaces (IInitialize, IInitializeAsync, INavigatedAware, IDestructible) and the URI builder.
// The engine is PageNavigationService.cs.
using System.Collections;
using Prism.Common;

namespace Prism.Navigation;

public interface INavigationParameters : IParameters
{
}

public enum NavigationMode
{
    New,
    Back,
}

public sealed class NavigationParameters : INavigationParameters, IEnumerable<KeyValuePair<string, object>>
{
    private readonly List<KeyValuePair<string, object>> _entries = new();

    public NavigationParameters()
    {
    }

    /// <summary>A copy of other's entries (its navigation mode is not copied).</summary>
    public NavigationParameters(IEnumerable<KeyValuePair<string, object>> other)
    {
        _entries.AddRange(other);
    }

    internal NavigationMode Mode { get; set; }

    public int Count => _entries.Count;

    public IEnumerable<string> Keys => _entries.Select(e => e.Key).Distinct();

    public void Add(string key, object value) => _entries.Add(new(key, value));

    public bool ContainsKey(string key) => _entries.Any(e => e.Key == key);

    public T GetValue<T>(string key) => TryGetValue<T>(key, out var value) ? value : default!;

    public bool TryGetValue<T>(string key, out T value)
    {
        foreach (var entry in _entries)
        {
            if (entry.Key == key)
                return ParameterConversion.TryConvert(entry.Value, out value);
        }
        value = default!;
        return false;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => string.Join("&", _entries.Select(e => $"{e.Key}={e.Value}"));
}

public static class NavigationParametersExtensions
{
    /// <summary>New for forward navigation, Back for GoBackAsync; set in OnNavigatedFrom and OnNavigatedTo.</summary>
    public static NavigationMode GetNavigationMode(this INavigationParameters parameters) =>
        parameters is NavigationParameters p ? p.Mode : NavigationMode.New;
}

public interface INavigationResult
{
    bool Success { get; }
    Exception? Exception { get; }
}

public sealed class NavigationResult : INavigationResult
{
    public NavigationResult(Exception? exception = null)
    {
        Exception = exception;
    }

    public bool Success => Exception is null;

    public Exception? Exception { get; }

    public override string ToString() => Success ? "Success" : $"Failed: {Exception!.Message}";
}

public interface INavigationService
{
    /// <summary>Navigates; a failure comes back in the result (Success false, Exception), it is not thrown.</summary>
    Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters parameters);

    /// <summary>Pops the page this service belongs to (a modal page when needed).</summary>
    Task<INavigationResult> GoBackAsync(INavigationParameters parameters);
}

public static class NavigationServiceExtensions
{
    public static Task<INavigationResult> NavigateAsync(this INavigationService navigationService, string name, params (string Key, object? Value)[] parameters) =>
        navigationService.NavigateAsync(UriParsingHelper.Parse(name), ToParameters(parameters));

    public static Task<INavigationResult> GoBackAsync(this INavigationService navigationService, params (string Key, object? Value)[] parameters) =>
        navigationService.GoBackAsync(ToParameters(parameters));

    private static NavigationParameters ToParameters((string Key, object? Value)[]? parameters)
    {
        var result = new NavigationParameters();
        foreach (var (key, value) in parameters ?? Array.Empty<(string, object?)>())
            result.Add(key, value!);
        return result;
    }
}

/// <summary>Called on the page and its view model when the page is created, before it is shown.</summary>
public interface IInitialize
{
    void Initialize(INavigationParameters parameters);
}

/// <summary>Called (and awaited) on the page and its view model when the page is created, before it is shown.</summary>
public interface IInitializeAsync
{
    Task InitializeAsync(INavigationParameters parameters);
}

/// <summary>OnNavigatedFrom on the page left, then OnNavigatedTo on the page shown, with the same parameters object.</summary>
public interface INavigatedAware
{
    void OnNavigatedFrom(INavigationParameters parameters);
    void OnNavigatedTo(INavigationParameters parameters);
}

/// <summary>Called on a page and its view model when the page leaves the navigation stack.</summary>
public interface IDestructible
{
    void Destroy();
}

public interface INavigationBuilder
{
    INavigationBuilder UseAbsoluteNavigation(bool absolute);
    INavigationBuilder AddNavigationPage();
    INavigationBuilder AddSegment(string segmentName);
    Task<INavigationResult> NavigateAsync();
}

public static class NavigationBuilderExtensions
{
    public static INavigationBuilder CreateBuilder(this INavigationService navigationService) => new NavigationBuilder(navigationService);

    private sealed class NavigationBuilder : INavigationBuilder
    {
        private readonly INavigationService _navigationService;
        private readonly List<string> _segments = new();
        private bool _absolute;

        public NavigationBuilder(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public INavigationBuilder UseAbsoluteNavigation(bool absolute)
        {
            _absolute = absolute;
            return this;
        }

        public INavigationBuilder AddNavigationPage() => AddSegment("NavigationPage");

        public INavigationBuilder AddSegment(string segmentName)
        {
            _segments.Add(segmentName);
            return this;
        }

        public Task<INavigationResult> NavigateAsync() =>
            _navigationService.NavigateAsync((_absolute ? "/" : "") + string.Join("/", _segments));
    }
}
