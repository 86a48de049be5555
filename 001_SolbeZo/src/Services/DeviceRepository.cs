using SolbeZo.Abstractions;

using CommunityToolkit.Diagnostics;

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
}
