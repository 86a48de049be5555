using Microsoft.Datasync.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using Prism;
using Prism.Ioc;
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Data;
using SolbeZo.Services;
using SolbeZo.Shared;
using Xunit.Abstractions;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// The device layer as the app builds it: the real CloudService over the Datasync stand-in (an
/// offline store in a temporary folder, opened with InitOfflineCache), a Prism stand-in container
/// holding only what the drivers need, and the matrix mixer repository that builds drivers from the
/// stored rows.
/// </summary>
internal sealed class DeviceHarness : IAsyncDisposable
{
    private readonly string folder;
    private readonly ILoggerFactory loggerFactory;

    private DeviceHarness(string folder, ILoggerFactory loggerFactory, PrismContainer container, CloudService cloud)
    {
        this.folder = folder;
        this.loggerFactory = loggerFactory;
        Container = container;
        Cloud = cloud;
    }

    public PrismContainer Container { get; }

    public CloudService Cloud { get; }

    public IDeviceRepository<eDeviceModels, MatrixMixer, IConcreteMatrixMixer> MatrixMixers =>
        Container.Resolve<IDeviceRepository<eDeviceModels, MatrixMixer, IConcreteMatrixMixer>>();

    public static async Task<DeviceHarness> StartAsync(ITestOutputHelper output)
    {
        // The store is local; the odd pull it makes after a delete must not leave this machine. A
        // loopback address set by another test (its backend stand-in) is left as it is.
        if (!Uri.TryCreate(AzureConstants.AzureMobileAppURL, UriKind.Absolute, out var backend) || !backend.IsLoopback)
            AzureConstants.AzureMobileAppURL = "http://127.0.0.1:9/";
        var folder = Directory.CreateTempSubdirectory("solbezo-devices-").FullName;
        var loggerFactory = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Debug).AddProvider(new TestOutputLoggerProvider(output)));
        var services = new ServiceCollection().AddSingleton(loggerFactory);
        var container = PrismAppHost.CreateContainer(services);

        var cloud = new CloudService(new EnvironmentInfo { BuildString = "tests" }, new SignedOut(), loggerFactory,
            new Offline(), new Folder(folder), container);
        cloud.ServiceInitialized += () => { };
        Assert.True(await cloud.InitOfflineCache("user-" + Guid.NewGuid().ToString("N")));

        container.RegisterInstance<IConfigProvider>(cloud);
        container.RegisterSingleton<IHttpServiceBuilder, HttpServiceBuilder>();
        container.RegisterManySingleton(typeof(DeviceRepository<eDeviceModels, MatrixMixer, SupportedDeviceAttribute, IConcreteMatrixMixer>),
            typeof(IDeviceRepository<eDeviceModels, MatrixMixer, IConcreteMatrixMixer>), typeof(IDeviceRepository));
        return new DeviceHarness(folder, loggerFactory, container, cloud);
    }

    /// <summary>
    /// A MatrixMixer row as the settings page stores it (the model's defaults, then the address the
    /// user typed: here the stand-in's), with one connector per input and per output.
    /// </summary>
    public async Task<MatrixMixer> StoreMatrixMixer(eDeviceModels model, int port, string username = null, string password = null)
    {
        var row = new MatrixMixer(model, model.GetAttributeOfType<DeviceTypeAttribute>()!)
        {
            Hostname = "127.0.0.1",
            Port = (ushort)port,
            UserId = Cloud.UserId,
        };
        if (username is not null) row.Username = username;
        if (password is not null) row.Password = password;
        await Cloud.GetTable<MatrixMixer>().CreateItem(row);

        var connectors = Cloud.GetTable<Connector>();
        for (int i = 1; i <= row.InputCount; i++)
            await connectors.CreateItem(NewConnector(row, eNodeType.In, i));
        for (int o = 1; o <= row.OutputCount; o++)
            await connectors.CreateItem(NewConnector(row, eNodeType.Out, o));
        return row;
    }

    private Connector NewConnector(MatrixMixer row, eNodeType type, int number) => new()
    {
        Id = Guid.NewGuid().ToString(),
        GroupId = row.Id,
        UserId = Cloud.UserId,
        Type = type,
        Number = number,
        Name = $"{(type == eNodeType.In ? "IN" : "OUT")} {number}",
        Enabled = true,
    };

    /// <summary>A stored routing preset of the mixer: its enabled input → output pairs.</summary>
    public async Task<RoutingPreset> StorePreset(MatrixMixer row, params (int Input, int Output)[] pairs)
    {
        var preset = new RoutingPreset(row.Id) { Id = Guid.NewGuid().ToString(), Name = "preset", UserId = Cloud.UserId, Enabled = true };
        await Cloud.GetTable<RoutingPreset>().CreateItem(preset);
        var ioPairs = Cloud.GetTable<InputOutputPair>();
        foreach (var (input, output) in pairs)
            await ioPairs.CreateItem(new InputOutputPair(true, input, output, preset.Id));
        return preset;
    }

    /// <summary>
    /// The repository reads the stored rows and builds the row's driver; returned once the driver
    /// has read its connectors.
    /// </summary>
    public async Task<IConcreteMatrixMixer> BuildAsync(MatrixMixer row)
    {
        await MatrixMixers.UpdateFromConfig();
        var device = MatrixMixers.Get(row.Id);
        Assert.NotNull(device);
        Assert.True(await Eventually.True(() =>
            device.Sources.Count() == row.InputCount && device.Destinations.Count() == row.OutputCount));
        return device;
    }

    public async ValueTask DisposeAsync()
    {
        await MatrixMixers.DisableAll();
        foreach (var device in MatrixMixers.Devices.ToArray())
            MatrixMixers.Remove(device);
        await Cloud.Logout();
        loggerFactory.Dispose();
        try
        {
            Directory.Delete(folder, true);
        }
        catch (IOException)
        {
        }
    }

    private sealed class Offline : IOnlineResolver
    {
        public bool IsOnline => false;
    }

    private sealed class Folder(string path) : IPlatformHelper
    {
        public string DirPwd => path;
    }

}

internal static class Eventually
{
    /// <summary>Polls the condition until it holds or the timeout (10 s by default) passes.</summary>
    public static async Task<bool> True(Func<bool> condition, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            try
            {
                if (condition()) return true;
            }
            catch (InvalidOperationException)
            {
                // A collection read while the device changes it: look again.
            }
            if (DateTime.UtcNow > end) return false;
            await Task.Delay(25);
        }
    }
}

/// <summary>Writes the app's log into the test's output, shown when a test fails.</summary>
internal sealed class TestOutputLoggerProvider(ITestOutputHelper output) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new Logger(output, categoryName);

    public void Dispose()
    {
    }

    private sealed class Logger(ITestOutputHelper output, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            try
            {
                output.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {logLevel} {category}: {formatter(state, exception)}{(exception is null ? "" : " " + exception)}");
            }
            catch (InvalidOperationException)
            {
                // The test has ended.
            }
        }
    }
}
