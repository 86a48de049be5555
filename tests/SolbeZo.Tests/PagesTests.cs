using SolbeZo.Platform;
using System.Reflection;
using System.Text.RegularExpressions;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests;

/// <summary>
/// The app's resources and pages inflate: the style dictionaries load and hold every key the XAML
/// and code ask for, and every page or view with XAML can be created with them in the app's resources.
/// </summary>
public class PagesTests
{
    private static readonly Assembly App = typeof(SolbeZo.Styles.Styles).Assembly;

    [Fact]
    public Task Styles_hold_the_keys_pages_use_and_every_page_inflates() => OnUi(() =>
    {
        var styles = new SolbeZo.Styles.Styles();
        // Pages find StaticResources in the app's resources (the App merges the styles there).
        var host = Application.Current;
        var application = new Application();
        StandInPlatform.Attach(application);
        application.Resources.MergedDictionaries.Add(styles);
        try { Inflate(styles); } finally { Application.Current = host; }
        return Task.CompletedTask;
    });

    private static void Inflate(ResourceDictionary styles)
    {
        var missing = new List<string>();
        foreach (var name in App.GetManifestResourceNames().Where(n => n.EndsWith(".xaml")))
        {
            using var reader = new StreamReader(App.GetManifestResourceStream(name)!);
            var xaml = reader.ReadToEnd();
            var local = Regex.Matches(xaml, "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet();
            missing.AddRange(Regex.Matches(xaml, @"StaticResource (\w+)").Select(m => m.Groups[1].Value)
                .Where(key => !local.Contains(key) && !styles.TryGetValue(key, out _)).Select(key => $"{name}: {key}"));
        }
        Assert.Empty(missing);
        // The connector editors are looked up by name from code, then built per row.
        foreach (var key in new[] { "PresetSourceButtonTemplate", "EditSourceConnector", "EditDestinationConnector", "EditVwDestinationConnector" })
            Assert.NotNull(((DataTemplate)styles[key]).CreateContent());

        var failed = new List<string>();
        var created = new HashSet<string>();
        foreach (var type in App.GetTypes().Where(t => t.GetCustomAttribute<XamlFilePathAttribute>() is not null && typeof(Element).IsAssignableFrom(t)))
        {
            try
            {
                var ctor = type.GetConstructors().Single();
                var element = (Element)ctor.Invoke(new object[ctor.GetParameters().Length]);
                created.Add(element.GetType().Name);
            }
            catch (Exception e)
            {
                failed.Add($"{type.Name}: {(e.InnerException ?? e).Message}");
            }
        }
        Assert.Empty(failed);
        Assert.Subset(created, new HashSet<string> { "SplashPage", "LoginPage", "MainView", "GenericDeviceSettingsPage", "EditConnectorsView", "DisplaysSettingsView", "EditVwDestinationConnector", "RoutingView", "PresetsView", "StateView", "MultiRoutingView" });
    }
}
