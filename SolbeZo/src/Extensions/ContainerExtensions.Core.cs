/*
 * Wires the app's core services into the Prism container and gives typed shortcuts for getting
 * device repositories back out. InstallCore registers singleton services, one scoped cloud table
 * per data type obtained from IConfigProvider, four device repositories, and the view models and
 * navigation service. Each RegisterDeviceRepository call registers device classes found by
 * attribute, an optional custom constructor, and one repository under three service types, so the
 * repository can be fetched by its generic interface or listed with the others. EnableAll and
 * DisableAll fan out over that list, and ConstructDisplay is the custom constructor used for
 * displays.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Data.AST;
using SolbeZo.Data.VideoWall;
using SolbeZo.Devices;
using SolbeZo.Devices.AST;
using SolbeZo.Devices.Displays;
using SolbeZo.Devices.MatrixMixers;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.ViewModel;
using SolbeZo.ViewModel.VideoWall;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;

using Prism.Ioc;
using Prism.Navigation;
using System.Linq;
using System.Reflection;

namespace SolbeZo.Extensions
{

    static partial class ContainerExtensions
    {
        /// <summary>
        /// Generic over the model enum M, the stored record D, the attribute A that marks supported
        /// classes, and the device interface T. Returns the same registry so calls chain, as in
        /// InstallCore.
        /// </summary>
        public static IContainerRegistry RegisterDeviceRepository<M, D,A, T>(this IContainerRegistry container, CustomConstructor<M, D, T>? customConstructor = null)
           where M : Enum
           where D : AlbetixDevice<M>
        where A: Attribute, ISupportedDevice<M>
       where T : class, IGenericDeviceBase<M>
        {

            // Candidate classes are searched only in the assembly that holds GenericMatrixMixer,
            // so device classes in other assemblies are not picked up here.
            var types = SupportedAttributeExtensions.FindTypes<T, A, M>(typeof(GenericMatrixMixer).Assembly);
            // A class already registered, for example by an earlier RegisterDeviceRepository call
            // sharing the same enum and attribute, is not registered a second time.
            foreach (var type in types.Where(type => !container.IsRegistered(type)))
            {
                container.Register(type);
            }

            // Only the Display repository in InstallCore passes a constructor (ConstructDisplay);
            // the other three calls register none.
            if (customConstructor != null)
            {
                container.RegisterInstance(customConstructor);
            }

    // One singleton is mapped to all three service types, so the typed lookup in
    // GetDeviceRepository and the list in AllDeviceRepos reach the same repository object.
    container.RegisterManySingleton(typeof(DeviceRepository<M, D, A, T>), typeof(IDeviceRepository<M, D, T>), typeof(IDeviceRepository));
            return container;
        }

        /// <summary>
        /// M, D and T must match a combination passed to RegisterDeviceRepository exactly, since
        /// the lookup is by the closed interface IDeviceRepository&lt;M, D, T&gt;.
        /// </summary>
        public static IDeviceRepository<M, D, T> GetDeviceRepository<M, D, T>(this IContainerProvider container)
           where M : Enum
           where D : AlbetixDevice<M>
          where T : IGenericDeviceBase<M>
        {
            return container.Resolve<IDeviceRepository<M, D, T>>();
        }
        /// <summary>
        /// This and the next three shortcuts fix the type arguments to the combinations registered
        /// in InstallCore, so callers need not repeat them.
        /// </summary>
        public static IDeviceRepository<eDeviceModels,MatrixMixer,IConcreteMatrixMixer> MatrixMixers(this IContainerProvider df)
        {
            return GetDeviceRepository<eDeviceModels, MatrixMixer, IConcreteMatrixMixer>(df);
        }
        public static IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices> VideoWalls(this IContainerProvider df)
        {
            return GetDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices>(df);
        }
        public static IDeviceRepository<eDeviceModels, SolbeZo.Data.AST.Group, IGroupOfNodes> Asts(this IContainerProvider df)
        {
            return GetDeviceRepository<eDeviceModels, SolbeZo.Data.AST.Group, IGroupOfNodes>(df);
        }
        public static IDeviceRepository<eDisplayModel, Display, IGenericDisplay> Displays(this IContainerProvider df)
        {
            return GetDeviceRepository<eDisplayModel, Display, IGenericDisplay>(df);
        }

        /// <summary>
        /// Includes the four repositories registered by InstallCore, each resolved through its
        /// IDeviceRepository mapping.
        /// </summary>
        public static IEnumerable<IDeviceRepository> AllDeviceRepos(this IContainerProvider container)
        {
            return container.Resolve<IEnumerable<IDeviceRepository>>();
        }
        /// <summary>
        /// Starts DisableAll on every repository at once and finishes only when all have finished;
        /// if any fails, awaiting rethrows after the rest complete. ConfigureAwait(false) keeps the
        /// continuation off the caller's context.
        /// </summary>
        internal async static Task DisableAll(this IContainerProvider container)
        {
            await Task.WhenAll(container.AllDeviceRepos().Select(d => d.DisableAll())).ConfigureAwait(false);
        }
        /// <summary>
        /// Same fan-out as DisableAll, calling EnableAll on every repository.
        /// </summary>
        internal async static Task EnableAll(this IContainerProvider container)
        {
            await Task.WhenAll(container.AllDeviceRepos().Select(d => d.EnableAll())).ConfigureAwait(false);
        }

        /// <summary>
        /// IConfigProvider is a singleton while each ICloudTable is scoped, so every scope gets its
        /// own table object built by GetTable. Open generic view models are registered so any
        /// closed form can be resolved.
        /// </summary>
        public static void InstallCore(this IContainerRegistry container)
        {
            container
                .RegisterSingleton<IDiscoveryService, Devices.AST.Discovery>()
                .RegisterSingleton<IErrorHandler, Services.DefaultHandler>()
                .RegisterSingleton<IConfigProvider, Services.CloudService>()
                .RegisterSingleton<ICommonRouting, CommonRouting>()
                .RegisterSingleton<IAvailableDevices, DeviceViewModels>()

            .RegisterScoped<ICloudTable<MatrixMixer>>(cp => cp.Resolve<IConfigProvider>().GetTable<MatrixMixer>())
            .RegisterScoped<ICloudTable<Connector>>(cp => cp.Resolve<IConfigProvider>().GetTable<Connector>())
            .RegisterScoped<ICloudTable<RoutingPreset>>(cp => cp.Resolve<IConfigProvider>().GetTable<RoutingPreset>())
            .RegisterScoped<ICloudTable<InputOutputPair>>(cp => cp.Resolve<IConfigProvider>().GetTable<InputOutputPair>())
            .RegisterScoped<ICloudTable<Data.AST.Group>>(cp => cp.Resolve<IConfigProvider>().GetTable<Data.AST.Group>())
            .RegisterScoped<ICloudTable<Node>>(cp => cp.Resolve<IConfigProvider>().GetTable<Node>())
            .RegisterScoped<ICloudTable<Videowall>>(cp => cp.Resolve<IConfigProvider>().GetTable<Videowall>())
            .RegisterScoped<ICloudTable<Preset>>(cp => cp.Resolve<IConfigProvider>().GetTable<Preset>())
            .RegisterScoped<ICloudTable<NodePresetPair>>(cp => cp.Resolve<IConfigProvider>().GetTable<NodePresetPair>())
            .RegisterScoped<ICloudTable<NodeVideowallParameters>>(cp => cp.Resolve<IConfigProvider>().GetTable<NodeVideowallParameters>())
            .RegisterScoped<ICloudTable<VideowallPresetPair>>(cp => cp.Resolve<IConfigProvider>().GetTable<VideowallPresetPair>())
// VwService
            .RegisterScoped<ICloudTable<Display>>(cp => cp.Resolve<IConfigProvider>().GetTable<Display>())
            .RegisterScoped<ICloudTable<VwCascade>>(cp => cp.Resolve<IConfigProvider>().GetTable<VwCascade>())
            .RegisterScoped<ICloudTable<VwConnector>>(cp => cp.Resolve<IConfigProvider>().GetTable<VwConnector>())
            .RegisterScoped<ICloudTable<VwGroups>>(cp => cp.Resolve<IConfigProvider>().GetTable<VwGroups>())
            .RegisterScoped<ICloudTable<VwRoutingPreset>>(cp => cp.Resolve<IConfigProvider>().GetTable<VwRoutingPreset>())
            .RegisterScoped<ICloudTable<VwDevice>>(cp => cp.Resolve<IConfigProvider>().GetTable<VwDevice>())
            .RegisterScoped<ICloudTable<VwParameters>>(cp => cp.Resolve<IConfigProvider>().GetTable<VwParameters>())
            .RegisterScoped<ICloudTable<VwGroupPresetPair>>(cp => cp.Resolve<IConfigProvider>().GetTable<VwGroupPresetPair>())
            .RegisterScoped<ICloudTable<VwConnectorPresetPair>>(cp => cp.Resolve<IConfigProvider>().GetTable<VwConnectorPresetPair>())

            .RegisterSingleton<ILocalAuth, LocalAuth>()
            .RegisterDeviceRepository<eDeviceModels, MatrixMixer, SupportedDeviceAttribute, IConcreteMatrixMixer>()
            .RegisterDeviceRepository<eDeviceModels, Data.AST.Group, SupportedDeviceAttribute, IGroupOfNodes>()
            .RegisterDeviceRepository<eDeviceModels, VwCascade, SupportedDeviceAttribute, AVideoWallDevices>()
            .RegisterDeviceRepository<eDisplayModel, Display, SupportedDisplaysAttribute, IGenericDisplay>(ConstructDisplay)

                .Register(typeof(ViewModel.BasicPresetViewModel<>))
               .Register(typeof(SimpleVideowallViewModel<,>))
             .RegisterMany<GenericDisplayViewModel>(typeof(IGenericDisplayViewModel), typeof(GenericDisplayViewModel))
                .Register<PresetDestinationViewModel>()
                .RegisterScoped<INavigationService, CustomPageNavigationService>()
                .RegisterPageBehavior<Behaviors.ScopedServiceInjector>()
            ;



        }

        /// <summary>
        /// Turns a stored display record into a device, or returns null. Records lacking an id
        /// field are only logged; records whose referenced device cannot be found are also deleted
        /// from the cloud table in the background.
        /// </summary>
        internal static IGenericDisplay? ConstructDisplay(IContainerProvider container, Display data)
        {
            switch (data.DeviceModel)
            {
                case eDisplayModel.LG494KVW:
                    // An LG494KVW record with a blank ReceiverId is logged and skipped but kept,
                    // unlike one whose receiver is missing.
                    if (string.IsNullOrWhiteSpace(data.ReceiverId))
                    {
                        container.Resolve<ILogger<LG494KVW>>().LogError("LG494KVW should have ReceiverId to construct [{0}]", data.Id);
                        return null;
                    }
                    // Looks through the nodes of every AST group; if none has this id at this
                    // moment, the record is deleted below, so the AST repository's current
                    // contents decide whether the display survives.
                    var receiver = container.Asts().Devices.SelectMany(x => x.Devices).GetByIdOrNull(data.ReceiverId);
                    if (receiver is not null)
                    {
                         // Sends default RS-232 settings without awaiting, so the display is
                         // returned before the settings are applied; errors go to the receiver
                         // passed as handler.
                         receiver.Rs232UpdateSettings(new Devices.Rs232Settings.Dto(), CancellationToken.None).FireAndForgetSafeAsync(receiver);
                        // The display's group comes from the receiver's GroupId, not from the
                        // record.
                        return new LG494KVW(data.Id, receiver!.GroupId, data.ReceiverId, receiver!, receiver);
                    }
                    else
                    {
                        // Not awaited: failures go to the registered IErrorHandler and the method
                        // returns null either way.
                        container.Resolve<ICloudTable<Display>>().DeleteItem(data.Id).FireAndForgetSafeAsync(container.Resolve<IErrorHandler>());
                    }
                    return null;
                case eDisplayModel.Display:
                    if (string.IsNullOrWhiteSpace(data.ConnectorId))
                    {
                        container.Resolve<ILogger<IGenericDisplay>>().LogError("IGenericDisplay should have ConnectorId to construct [{0}]", data.Id);
                        return null;
                    }
                    // Takes the first matrix mixer having a destination whose Id equals
                    // ConnectorId; if two mixers share that id, the one earlier in Devices wins.
                    var mm = container.MatrixMixers().Devices.FirstOrDefault(x => x.Destinations.Any(c => c.Id == data.ConnectorId));
                    // A mixer that exists but does not implement IWithCec is treated like a
                    // missing one, and the record is deleted.
                    if (mm is not null && mm is IWithCec cec)
                    {
                        return new SolbeZo.Devices.Displays.CecDisplay(data.Id, mm.Id, data.ConnectorId, cec);
                    }
                    else
                    {
                        container.Resolve<ICloudTable<Display>>().DeleteItem(data.Id).FireAndForgetSafeAsync(container.Resolve<IErrorHandler>());
                    }
                    return null;
                default:
                    // Any other model throws ArgumentOutOfRangeException; the generic return type
                    // lets the throw stand in a return.
                    return ThrowHelper.ThrowArgumentOutOfRangeException<IGenericDisplay>(nameof(data.DeviceModel), data.DeviceModel, "No handler for such type is implemented");
            }
        }

    }
}
