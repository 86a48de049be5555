/*
 * Builds and keeps one flat observable list of main screen view models for the devices held by
 * several repositories. The constructor fixes the set of repositories and calls Start. For each
 * repository kind, Start subscribes a change handler closed over that kind's view model, device
 * and data types, then adds screens for the devices the repository already holds. Later change
 * events are posted to the main thread, where they add, refresh or remove screens in Devices,
 * keyed by device Id. Screens are resolved from the DryIoc container with the device passed in,
 * and Update asks every repository to reload from config.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Data.AST;
using SolbeZo.Data.VideoWall;
using SolbeZo.Devices.AST;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using DryIoc;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Dispatching;
using SolbeZo.ViewModel.AST;
using SolbeZo.ViewModel.MatrixMixer;
using SolbeZo.ViewModel.VideoWall;

namespace SolbeZo.ViewModel
{
    internal sealed class DeviceViewModels : IAvailableDevices, IErrorHandler
    {
        private readonly ILogger<DeviceViewModels> _logger;
        private readonly IDispatcherProvider _dispatcherProvider;
        private readonly IEnumerable<IDeviceRepository> _deviceRepositories;
        private readonly IContainer _containerProvider;

        /// <summary>
        /// Screens of all repository kinds share this one collection, so lookups elsewhere in the
        /// class filter by view model interface as well as by Id.
        /// </summary>
        public TrulyObservableCollection<IMainViewModel> Devices { get; } = new TrulyObservableCollection<IMainViewModel>();
        
        public DeviceViewModels(
            IEnumerable<IDeviceRepository> deviceRepositories, 
            ILogger<DeviceViewModels> logger, 
            IDispatcherProvider dispatcherProvider, 
            IContainer containerProvider)
        {
            _logger = logger;
            _dispatcherProvider = dispatcherProvider;
            _containerProvider = containerProvider;

            // Copying to an array means Guard, Start and Update all walk the same fixed set of
            // repositories, and the injected sequence is enumerated only once.
            var repos = deviceRepositories.ToArray();
            // Throws if no repository was injected, so construction fails rather than producing an
            // empty list that can never fill.
            Guard.IsNotEmpty(repos, nameof(deviceRepositories));

            _deviceRepositories = repos;

            // Subscription and the first fill happen during construction, so the instance is fully
            // wired as soon as it is resolved.
            Start();
        }

        /// <summary>
        /// Reloads all repositories concurrently. Screen changes that result arrive through the
        /// UpdateViewModels events, not through this task. Awaiting WhenAll waits for every reload
        /// and then rethrows the first failure.
        /// </summary>
        public async Task Update(CancellationToken ct = default)
        {
            await Task.WhenAll(_deviceRepositories.Select(x=>x.UpdateFromConfig(false,ct)));
        }

        private void Start()
        {
            foreach (var dr in _deviceRepositories)
            {
                // Patterns are tried in order, so a repository matching more than one takes the
                // first case. Display repositories are accepted but get no screens. Any other type
                // throws, which aborts construction.
                switch (dr)
                {
                    case IDeviceRepository<eDeviceModels, SolbeZo.Data.MatrixMixer, IConcreteMatrixMixer> matrix:
                        // The handler is subscribed before the existing devices are added, so it
                        // is in place for changes raised from here on.
                        matrix.UpdateViewModels += devices_CollectionChanged<MatrixMainViewModel, IConcreteMatrixMixer, SolbeZo.Data.MatrixMixer>;
                        Add<MatrixMainViewModel, IConcreteMatrixMixer, SolbeZo.Data.MatrixMixer>(matrix.Devices);
                        break;
                    case IDeviceRepository<eDeviceModels, Group, IGroupOfNodes> ast:
                        ast.UpdateViewModels += devices_CollectionChanged<AstMainViewModel, IGroupOfNodes, Group>;
                        Add<AstMainViewModel, IGroupOfNodes, Group>(ast.Devices);
                        break;
                    case IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices> vw:
                        vw.UpdateViewModels += devices_CollectionChanged<VwMainViewModel, AVideoWallDevices, VwCascade>;
                        Add<VwMainViewModel, AVideoWallDevices, VwCascade>(vw.Devices);
                        break;
                    case IDeviceRepository<eDisplayModel, Display, IGenericDisplay>:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(dr), dr, "Unexpected repository type");
                }
            }
        }

        /// <summary>
        /// Logs the exception with an empty message; the exception itself carries the detail.
        /// </summary>
        public void HandleError(Exception ex)
        {
            _logger.LogError(ex,"");
        }

        
        /// <summary>
        /// One generic handler serves every repository kind. Each subscription closes it over its
        /// own types, so the casts and Id lookups below only see devices of that kind.
        /// </summary>
        private void devices_CollectionChanged<TViewModel, TDeviceImpl, TDeviceData>(
            NotifyCollectionChangedEventArgs e)
            where TViewModel : IMainViewModel<TDeviceData, TDeviceImpl>
            where TDeviceImpl : IGenericDevice<eDeviceModels,TDeviceData>
            where TDeviceData : IAlbetixDevice<eDeviceModels>
        {
            // The event args are captured and read later on the main thread, so every change to
            // Devices is made there; the class passes itself to this call along with the work.
            _dispatcherProvider.BeginInvokeOnMainThreadSafely(() =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Remove:
                        if (e.OldItems != null)
                        {
                            foreach (var item in e.OldItems)
                            {
                                // Items are cast to this kind's device type; an item of another
                                // type throws InvalidCastException.
                                var removedDevice = (TDeviceImpl)item;
                                // Only screens of this kind are matched by Id; Devices also holds
                                // the screens of the other kinds.
                                var devToRemove = Devices.FirstOrDefault(
                                    dev => dev is IAlbetixDeviceViewModel<TDeviceData, TDeviceImpl> vm
                                           && vm.Model.Id == removedDevice.Id);

                                if (devToRemove != null)
                                {
                                    Devices.Remove(devToRemove);
                                }
                            }
                        }
                        break;
                    
                    // Replace and Move are both handled as upserts keyed by Id: an unknown
                    // device gets a new screen, and a known one is refreshed in place. OldItems
                    // are not looked at, so a replaced device whose Id changed keeps its old
                    // screen.
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Move:
                        if (e.NewItems != null)
                        {
                            foreach (var device in e.NewItems.Cast<TDeviceImpl>())
                            {
                                var dev = Devices.FirstOrDefault(
                                    dev => dev is IAlbetixDeviceViewModel<TDeviceData, TDeviceImpl> vm && vm.Model.Id ==
                                           device.Id);

                                // No screen with this Id yet. Example: a Replace carrying device
                                // Id 7 when no screen has Id 7 appends a new screen for it.
                                if (dev == null)
                                {
                                    Add<TViewModel, TDeviceImpl, TDeviceData>(device);
                                }
                                else if (dev is TViewModel typedDev)
                                {
                                    typedDev.UpdateFromModel(device);
                                }
                            }
                        }
                        break;
                    case NotifyCollectionChangedAction.Add:
                        // Add does no Id check, so an Add event for a device that already has a
                        // screen appends a second one.
                        if (e.NewItems != null) Add<TViewModel, TDeviceImpl, TDeviceData>(e.NewItems.Cast<TDeviceImpl>());
                        break;
                    case NotifyCollectionChangedAction.Reset:
                    default:
                        throw new NotImplementedException();
                }
            },this);
        }
        
        /// <summary>
        /// Resolves the view model from the container, passing typeof(TDeviceImpl) as the first
        /// argument and the device as an extra argument for the view model's construction.
        /// </summary>
        internal TViewModel constructViewModel<TViewModel, TDeviceImpl, TDeviceData>(TDeviceImpl device) 
            where TViewModel : IMainViewModel<TDeviceData, TDeviceImpl>
            where TDeviceImpl : IGenericDevice<eDeviceModels, TDeviceData>
            where TDeviceData : IAlbetixDevice<eDeviceModels> 
                => _containerProvider.Resolve<TViewModel>(typeof(TDeviceImpl), args: new object[] { device });

        /// <summary>
        /// Builds screens lazily through Select and appends each one in the order the devices are
        /// enumerated; an empty sequence adds nothing.
        /// </summary>
        private void Add<TViewModel, TDeviceImpl, TDeviceData>(IEnumerable<TDeviceImpl> devices) 
            where TViewModel : IMainViewModel<TDeviceData, TDeviceImpl>
            where TDeviceImpl : IGenericDevice<eDeviceModels, TDeviceData>
            where TDeviceData : IAlbetixDevice<eDeviceModels> 
        {
            foreach (var dev in devices.Select(constructViewModel<TViewModel, TDeviceImpl, TDeviceData>))
            {
                Devices.Add(dev);
            }
        }

        /// <summary>
        /// Single-device form, used when a Replace or Move finds no existing screen for the
        /// device's Id.
        /// </summary>
        private void Add<TViewModel, TDeviceImpl, TDeviceData>(TDeviceImpl device) 
            where TViewModel : IMainViewModel<TDeviceData, TDeviceImpl>
            where TDeviceImpl : IGenericDevice<eDeviceModels, TDeviceData>
            where TDeviceData : IAlbetixDevice<eDeviceModels> 
            => Devices.Add(constructViewModel<TViewModel, TDeviceImpl, TDeviceData>(device));
    }
}
