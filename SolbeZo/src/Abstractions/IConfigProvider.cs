/*
 * Declares the configuration service, which raises property-change notifications: database mode,
 * user id, offline sync with a syncing flag, typed cloud tables, serial-number check, logout and
 * account deletion.
 */
using SolbeZo.Shared;
using Microsoft.Datasync.Client;
using Prism.Ioc;
using System.ComponentModel;
using System.Threading;

namespace SolbeZo.Abstractions;

public interface IConfigProvider : IServiceBase, INotifyPropertyChanged
{
    eDbMode DbMode { get; }
    Task Logout();
    Task SyncOffline(CancellationToken cts);
    bool IsSyncing { get; }
    public ICloudTable<T> GetTable<T>(string tableName = null) where T : ITableData;
    string UserId { get; }
    Task<bool> DeviceShouldHaveSerialNumber(eDeviceModels Model);
    Task<bool> DeleteAccount();
}
