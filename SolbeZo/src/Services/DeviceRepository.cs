using System.Collections.Specialized;

using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;

using CommunityToolkit.Diagnostics;

using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

using Prism.Ioc;
using Prism.Services;

namespace SolbeZo.Services;

/// <summary>
/// Base class for device repositories; subclasses supply the type, the config refresh and the bulk
/// enable or disable.
/// </summary>
internal abstract class DeviceRepository : IDeviceRepository
{
    #region IDeviceRepository Members
    public abstract Type Type { get; }
    public abstract Type ArgumentType { get; }
    public abstract Task UpdateFromConfig(bool sync = false, CancellationToken cts = default);

    public abstract Task EnableAll();
    public abstract Task DisableAll();
    public abstract int Count();
    public event UpdateViewModels UpdateViewModels;
    #endregion

    protected void OnUpdateViewModels(NotifyCollectionChangedEventArgs args) => UpdateViewModels?.Invoke(args);
}

/// <summary>
/// The running devices of one kind, built from the rows of their cloud table: each row of type D
/// becomes the driver T whose attribute A lists the row's model M (or what the registered
/// CustomConstructor makes of it). The devices follow the table: rows created, changed or deleted
/// while the app runs create, update or remove their device.
/// </summary>
/// <remarks>
/// UpdateViewModels reports each change of <see cref="Devices"/> as Add, Remove or Replace; a device
/// updated in place is reported as a Replace of itself.
/// </remarks>
internal sealed class DeviceRepository<M, D, A, T> : DeviceRepository, IDeviceRepository<M, D, T>, IErrorHandler
    where M : Enum
    where D : AlbetixDevice<M>
    where A : Attribute, ISupportedDevice<M>
    where T : class, IGenericDeviceBase<M>
{
    private readonly IContainerProvider _container;
    private readonly IConfigProvider _configProvider;
    private readonly ILogger _logger;
    private readonly CustomConstructor<M, D, T>? _customConstructor;
    private readonly Type[] _drivers;
    private readonly object _gate = new();
    /// <summary>What each device was built to talk to (see <see cref="ConnectionOf"/>), by id.</summary>
    private readonly Dictionary<string, string> _connections = new();
    /// <summary>The row each device that cannot follow a changed row was built from, by id.</summary>
    private readonly Dictionary<string, string> _rows = new();
    private ICloudTable<D>? _table;
    private bool _enabled;

    public DeviceRepository(IContainerProvider container, IConfigProvider configProvider, ILogger<DeviceRepository<M, D, A, T>> logger)
    {
        Guard.IsNotNull(container);
        Guard.IsNotNull(configProvider);
        Guard.IsNotNull(logger);
        _container = container;
        _configProvider = configProvider;
        _logger = logger;
        _customConstructor = container.IsRegistered<CustomConstructor<M, D, T>>() ? container.Resolve<CustomConstructor<M, D, T>>() : null;
        _drivers = SupportedAttributeExtensions.FindTypes<T, A, M>(typeof(DeviceRepository<M, D, A, T>).Assembly)
            .Where(t => t is { IsAbstract: false, IsInterface: false })
            .ToArray();
        Devices.CollectionChanged += (s, e) =>
        {
            // A Reset has no items to report, and this repository never clears the list.
            if (e.Action != NotifyCollectionChangedAction.Reset)
                OnUpdateViewModels(e);
        };
    }

    public TrulyObservableCollection<T> Devices { get; } = new();

    public override Type Type => typeof(T);

    public override Type ArgumentType => typeof(D);

    public override int Count() => Devices.Count;

    public T Get(string id)
    {
        lock (_gate) return Devices.FirstOrDefault(d => d.Id == id);
    }

    /// <summary>
    /// Builds the device of a row and adds it (enabled, once EnableAll has run). Null, and nothing
    /// added, when no driver supports the row's model or the custom constructor declines the row.
    /// </summary>
    public T Create(D data)
    {
        Guard.IsNotNull(data);
        var device = Construct(data);
        if (device is null) return null;
        lock (_gate) Devices.Add(device);
        EnableIfRunning(device);
        return device;
    }

    /// <summary>
    /// A row whose model or address changed gets a new device in the old one's place (a driver talks
    /// to one address with one protocol); any other change is applied to the running device, or gets
    /// a new device where the device cannot take it. Null when no device has the row's id.
    /// </summary>
    public T Update(D data)
    {
        Guard.IsNotNull(data);
        T old;
        int index;
        string builtFor, builtFrom;
        lock (_gate)
        {
            index = Devices.IndexOf(Devices.FirstOrDefault(d => d.Id == data.Id));
            if (index < 0) return null;
            old = Devices[index];
            builtFor = _connections.GetValueOrDefault(data.Id);
            builtFrom = _rows.GetValueOrDefault(data.Id);
        }
        // An unchanged row leaves its device as it runs (a display keeps the power it was set to).
        if (old is not IUpdatable<D> && JsonConvert.SerializeObject(data) == builtFrom)
            return old;
        if (ConnectionOf(data) == builtFor && old is IUpdatable<D> updatable)
        {
            updatable.UpdateFromModel(data);
            OnUpdateViewModels(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, old, old, index));
            return old;
        }

        var device = Construct(data);
        lock (_gate)
        {
            index = Devices.IndexOf(old);
            if (device is null)
            {
                if (index >= 0) Devices.RemoveAt(index);
            }
            else if (index >= 0)
                Devices[index] = device;
            else
                Devices.Add(device);
        }
        Release(old);
        if (device is not null) EnableIfRunning(device);
        return device;
    }

    public T CreateOrUpdate(D data)
    {
        Guard.IsNotNull(data);
        return Get(data.Id) is null ? Create(data) : Update(data);
    }

    public void Remove(string id)
    {
        var device = Get(id);
        if (device is not null) Remove(device);
    }

    public void Remove(T device)
    {
        bool removed;
        lock (_gate)
        {
            removed = Devices.Remove(device);
            if (removed)
            {
                _connections.Remove(device.Id);
                _rows.Remove(device.Id);
            }
        }
        if (removed) Release(device);
    }

    /// <summary>
    /// Reads every row (pulling the table first when sync is set), creates or updates a device for
    /// each and removes the devices whose rows are gone. From the first call on, the repository also
    /// follows the table's own changes.
    /// </summary>
    public override async Task UpdateFromConfig(bool sync = false, CancellationToken cts = default)
    {
        var table = Table();
        if (sync)
            await table.Sync(cts).ConfigureAwait(false);
        var rows = await table.GetAllItems().ToListAsync(cts).ConfigureAwait(false);
        foreach (var row in rows)
            TryCreateOrUpdate(row);
        var ids = rows.Select(r => r.Id).ToHashSet();
        T[] gone;
        lock (_gate) gone = Devices.Where(d => !ids.Contains(d.Id)).ToArray();
        foreach (var device in gone)
            Remove(device);
    }

    public override async Task EnableAll()
    {
        _enabled = true;
        T[] devices;
        lock (_gate) devices = Devices.ToArray();
        await Task.WhenAll(devices.OfType<IWithAsyncEnable>().Select(d => d.Enable())).ConfigureAwait(false);
    }

    public override async Task DisableAll()
    {
        _enabled = false;
        T[] devices;
        lock (_gate) devices = Devices.ToArray();
        await Task.WhenAll(devices.OfType<IWithAsyncEnable>().Select(d => d.Disable())).ConfigureAwait(false);
    }

    public void HandleError(Exception ex) => _logger.LogError(ex, "{Repository}", GetType().Name);

    /// <summary>
    /// The table, taken on first use (the user's database is open by then), and followed from then
    /// on.
    /// </summary>
    private ICloudTable<D> Table()
    {
        lock (_gate)
        {
            if (_table is not null) return _table;
            _table = _configProvider.GetTable<D>();
            _table.ItemUpdated += row => TryCreateOrUpdate(row);
            _table.ItemRemoved += row => Remove(row.Id);
            return _table;
        }
    }

    /// <summary>
    /// One bad row (an unsupported model, a driver that throws) is logged and does not stop the
    /// others.
    /// </summary>
    private void TryCreateOrUpdate(D row)
    {
        try
        {
            CreateOrUpdate(row);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "No device for {Type} {Id} ({Model})", typeof(D).Name, row.Id, row.DeviceModel);
        }
    }

    private T? Construct(D data)
    {
        lock (_gate) (_connections[data.Id], _rows[data.Id]) = (ConnectionOf(data), JsonConvert.SerializeObject(data));
        if (_customConstructor is not null)
            return _customConstructor(_container, data);
        var driver = _drivers.FirstOrDefault(t => t.IsSupported<A, M>(data.DeviceModel));
        if (driver is null)
        {
            _logger.LogWarning("No {Kind} driver supports {Model} ({Id})", typeof(T).Name, data.DeviceModel, data.Id);
            return null;
        }
        return (T)_container.Resolve(driver, (typeof(D), data));
    }

    /// <summary>
    /// The model and, for a networked device, its address and login: a change to any of them needs
    /// a new device. Kept as text, since the row itself may be the instance that was edited.
    /// </summary>
    private static string ConnectionOf(D data) => data is IWithNetworkDetails n
        ? string.Join("\n", data.DeviceModel, n.Hostname, n.Port, n.Username, n.Password)
        : data.DeviceModel.ToString();

    private void EnableIfRunning(T device)
    {
        if (_enabled && device is IWithAsyncEnable enable)
            enable.Enable().FireAndForgetSafeAsync(this);
    }

    /// <summary>Stops a device that left the repository and lets go of its connection.</summary>
    private void Release(T device)
    {
        async Task release()
        {
            if (device is IWithAsyncEnable enable)
                await enable.Disable().ConfigureAwait(false);
            if (device is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            else if (device is IDisposable disposable)
                disposable.Dispose();
        }
        release().FireAndForgetSafeAsync(this);
    }
}
