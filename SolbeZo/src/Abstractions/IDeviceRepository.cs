/*
 * Declares repositories that keep an observable collection of devices built from stored device
 * data, with create, update, remove and lookup by id, plus an event carrying collection-change
 * arguments for view models.
 */
using SolbeZo.Shared;
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    public delegate void UpdateViewModels(NotifyCollectionChangedEventArgs collectionargs);

    public interface IDeviceRepository
    {
        Type ArgumentType { get; }

        event UpdateViewModels UpdateViewModels;

        Task UpdateFromConfig(bool sync = false, CancellationToken cts = default);

        Task DisableAll();
        Task EnableAll();

        int Count();
    }

    /// <summary>
    /// M is the model enum, D the stored data a device is built from, and T the device type held in
    /// Devices.
    /// </summary>
    public interface IDeviceRepository<M, D, T> : IDeviceRepository
        where M : Enum
        where T : IGenericDeviceBase<M>
        where D : IAlbetixDevice
    {
        TrulyObservableCollection<T> Devices { get; }

        T Get(string id);
        T Create(D data);
        T Update(D data);
        T CreateOrUpdate(D data);
        void Remove(string id);
        void Remove(T device);

        Type Type { get; }
    }
}
