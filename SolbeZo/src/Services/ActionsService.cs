/*
 * Publishes app shortcut actions built from the stored presets of three device families: node
 * groups, matrix mixers and video wall cascades. When the config provider raises
 * ServiceInitialized, Init subscribes to the update and remove events of each preset table, and
 * any later change starts a full rebuild in the background. A rebuild is serialized by a one-slot
 * semaphore. It streams the presets from each table and keeps those with a shortcut, rebuilds the
 * shared handler list from them, then publishes the actions on the main thread. Sign-out clears
 * the published actions.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Data.AST;
using SolbeZo.Data.VideoWall;
using SolbeZo.Devices.AST;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;

namespace SolbeZo.Services;
internal class ActionsService : IActionsService, IErrorHandler
{
  private readonly IConfigProvider _configProvider;
  /// <summary>
  /// These Lazy fields are first resolved in Init or in a rebuild, not in the constructor.
  /// </summary>
  private readonly Lazy<ICloudTable<Preset>> _astPresetData;
  private readonly Lazy<ICloudTable<RoutingPreset>> _mmPresetData;
  private readonly Lazy<ICloudTable<VwRoutingPreset>> _vwPresetData;
  private readonly Lazy<IDeviceRepository<eDeviceModels, Group, IGroupOfNodes>> _asts;
  private readonly Lazy<IDeviceRepository<eDeviceModels, SolbeZo.Data.MatrixMixer, IConcreteMatrixMixer>> _mm;
  private readonly Lazy<IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices>> _vw;
  private readonly ILogger _logger;

  /// <summary>
  /// Exposed live through ActionHandlers; UpdateActions only changes it while holding _updating.
  /// </summary>
  private readonly List<AppActionContainer> _actionHandlers = new();
  /// <summary>
  /// Initial and maximum count of one, so at most one rebuild runs at a time.
  /// </summary>
  private readonly SemaphoreSlim _updating = new(1, 1);

  private const string PresetActionIcon = "preset";

  public ActionsService(
    IConfigProvider configProvider, 
    IAuthenticate auth,
    Lazy<IDeviceRepository<eDeviceModels, Group, IGroupOfNodes>> asts,
    Lazy<IDeviceRepository<eDeviceModels, SolbeZo.Data.MatrixMixer, IConcreteMatrixMixer>> mm,
    Lazy<IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices>> vw,
    Lazy<ICloudTable<Preset>> astPresetData,
    Lazy<ICloudTable<RoutingPreset>> mmPresetData,
    Lazy<ICloudTable<VwRoutingPreset>> vwPresetData,
    ILogger<ActionsService> logger
  )
  {
    CommunityToolkit.Diagnostics.Guard.IsNotNull(asts);
    CommunityToolkit.Diagnostics.Guard.IsNotNull(mm);
    CommunityToolkit.Diagnostics.Guard.IsNotNull(vw);
    CommunityToolkit.Diagnostics.Guard.IsNotNull(astPresetData);
    CommunityToolkit.Diagnostics.Guard.IsNotNull(mmPresetData);
    CommunityToolkit.Diagnostics.Guard.IsNotNull(vwPresetData);
    CommunityToolkit.Diagnostics.Guard.IsNotNull(logger);
    CommunityToolkit.Diagnostics.Guard.IsNotNull(configProvider);
    CommunityToolkit.Diagnostics.Guard.IsNotNull(auth);
    _configProvider = configProvider; 
    _astPresetData = astPresetData;
    _mmPresetData = mmPresetData;
    _vwPresetData = vwPresetData;
    _logger = logger;
    _asts = asts;
    _mm = mm;
    _vw = vw;
    // ServiceInitialized may fire more than once, so Init guards its subscriptions with firstTime.
    _configProvider.ServiceInitialized += Init;
    // On sign-out, the published actions are replaced with an empty set on the main thread.
    auth.UserWentOut += async () => 
      await DispatcherProvider.Current.InvokeOnMainThreadSafely(() => AppActions.Current.SetAsync(Array.Empty<AppAction>()), this);
  }

  /// <summary>
  /// Every preset change handler ignores the changed item and rebuilds all actions.
  /// </summary>
  private void VwPresetDataChanged(VwRoutingPreset a)
  {
    UpdateActions();
  }

  private void MmPresetDataChanged(RoutingPreset a)
  {
    UpdateActions();
  }

  private void AstPresetDataChanged(Preset a)
  {
    UpdateActions();
  }

  private bool firstTime = true;

  public void Init()
  {
    if (firstTime)
    {
      _astPresetData.Value.ItemUpdated += AstPresetDataChanged;
      _astPresetData.Value.ItemRemoved += AstPresetDataChanged;
      _mmPresetData.Value.ItemRemoved += MmPresetDataChanged;
      _mmPresetData.Value.ItemUpdated += MmPresetDataChanged;
      _vwPresetData.Value.ItemRemoved += VwPresetDataChanged;
      _vwPresetData.Value.ItemUpdated += VwPresetDataChanged;
      firstTime = false;
    }

    // With no user id, nothing is built here; a later event or call must trigger the rebuild.
    if (!string.IsNullOrWhiteSpace(_configProvider.UserId))
    {
      UpdateActions(default, false).FireAndForgetSafeAsync(this);
    }
  }

  public void UpdateActions()
  {
    // The rebuild starts on a new thread without being awaited, and failures are reported to
    // HandleError.
    UpdateActions(default, false).FireAndForgetOnNewThreadSafeAsync(this);
  }

  public IEnumerable<IAppAction> ActionHandlers => _actionHandlers;

  /// <summary>
  /// Of the three sources, only the node group presets receive the caller's sync flag; the other
  /// two always get false.
  /// </summary>
  public async Task UpdateActions(CancellationToken cts, bool sync)
  {
    // One refresh at a time: each clears and refills the shared list.
    await _updating.WaitAsync(cts).ConfigureAwait(false);
    try
    {
      await _actionHandlers.UpdateList(
        PrepareActions<Group, NodeController, NodeController, Preset, IGroupOfNodes>(_astPresetData.Value, _asts.Value, cts, sync),
        PrepareActions<SolbeZo.Data.MatrixMixer, Connector, Connector, RoutingPreset, IConcreteMatrixMixer>(_mmPresetData.Value, _mm.Value, cts, false),
        PrepareActions<VwCascade, VwConnector, VwConnector, VwRoutingPreset, AVideoWallDevices>(_vwPresetData.Value, _vw.Value, cts, false)
      ).ConfigureAwait(false);

      // Actions are published in shortcut order, so presets with ShortcutIds 2, 0 and 1 appear as
      // 0, 1, 2.
      await DispatcherProvider.Current.InvokeOnMainThreadSafely(() =>
        AppActions.Current.SetAsync(_actionHandlers.OrderBy(x => x.ShortcutId).Select(x => x.AppAction).ToArray()), this);
    }
    finally
    {
      // Released in finally so that a failed rebuild does not block later ones; a cancelled wait
      // throws before the try and takes no slot.
      _updating.Release();
    }
  }

  /// <summary>
  /// Generic over the device data, connector, preset and device types, so one routine serves all
  /// three device families.
  /// </summary>
  private static async IAsyncEnumerable<AppActionContainer> PrepareActions
<
    TData,
    TSrc,
    TDest,
    TPresetData,
    TDevice
>
  (ICloudTable<TPresetData> presetData, IDeviceRepository<eDeviceModels, TData, TDevice> devices, CancellationToken cts, bool sync)
    where TData : IAlbetixDevice<eDeviceModels>
    where TDevice : IGenericDeviceBase<eDeviceModels>, IMatrixMixer<TData, TSrc, TDest, TPresetData>
    where TPresetData: IGenericPresetData
    where TSrc : IConnectorBase
    where TDest : IConnectorBase

  {
    await foreach(TPresetData currentData in presetData.GetAllItems().WithCancellation(cts).ConfigureAwait(false))
    {
      // A preset left out of the shortcuts keeps a ShortcutId of -1 and is not published.
      if (currentData.ShortcutId < 0)
        continue;
      // The handler recalls this preset on the device it belongs to when the action is chosen.
      yield return new(currentData.ShortcutId, currentData.Id, new AppAction(currentData.Id, currentData.Name, currentData.Name, PresetActionIcon),
        () => devices.Get(currentData.GroupId).Route(currentData));
    }
  }
  /// <summary>
  /// Logs with an empty message, so the exception alone carries the detail.
  /// </summary>
  public void HandleError(Exception ex)
  {
    _logger.LogError(ex, string.Empty);
  }
}

/// <summary>
/// Pairs a platform AppAction with its shortcut order, its preset id and the callback that recalls
/// that preset.
/// </summary>
public record AppActionContainer : IAppAction
{
  public AppActionContainer(int shortcutId, string presetId, AppAction appAction, Func<Task> handler)
  {
    ShortcutId = shortcutId;
    AppAction = appAction;
    Handler = handler;
    PresetId = presetId;
  }

  public int ShortcutId { get; }
  public string PresetId { get; }
  public AppAction AppAction { get; }
  public Func<Task> Handler { get; }
}
