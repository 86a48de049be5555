/*
 * Fixes the generic routing main view model's type parameters to the matrix mixer's data, device,
 * connector, connector view model and preset types. The class adds no members, so all behavior
 * comes from the base class, which receives the injected dependencies.
 */
using System.Reactive.Disposables;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Services;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Ioc;

namespace SolbeZo.ViewModel.MatrixMixer;

/// <summary>
/// The display repository is handed on as a Lazy, so it is created only when the base class first
/// reads its Value.
/// </summary>
internal sealed class MatrixMainViewModel(
    IDeviceRepository<eDeviceModels, Data.MatrixMixer, IConcreteMatrixMixer> df,
    Lazy<IDeviceRepository<eDisplayModel, Display, IGenericDisplay>> displayFactory,
    ICloudTable<Data.MatrixMixer> cp,
    ICloudTable<RoutingPreset> presetData,
    ICloudTable<Data.Connector> connectors,
    ICloudTable<Display> displays,
    IOnlineResolver or,
    ICommonRouting cr,
    ILoggerFactory loggerFactory,
    IContainerProvider container,
    IConcreteMatrixMixer device) : MainViewModel<Data.MatrixMixer, IConcreteMatrixMixer, Data.Connector, SourceConnectorViewModel<Data.Connector>,
    DestinationConnectorViewModel<Data.Connector>, BasicPresetViewModel<RoutingPreset>, RoutingPreset, PresetDestinationViewModel>(df, displayFactory, presetData, connectors, displays, or, cr, loggerFactory, container, device)
{
}
