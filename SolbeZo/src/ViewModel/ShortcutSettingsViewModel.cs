/*
 * Gathers routing presets from three kinds of device, pairs each preset with its device, and
 * splits them into the enabled shortcuts and the other presets. InitializeAsync builds the list
 * through AddItems. The drag commands move items between or within the two groups through the
 * shared _dragged field, and Save turns the final order into ShortcutIds. Each item carries its
 * own save closure, so Save writes a preset back to the table it came from without knowing its
 * type.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Data.AST;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel;

/// <summary>
/// Orders the routing presets of every device into the enabled shortcuts and the others, by
/// dragging; saving stores each enabled preset's place as its ShortcutId (-1 for the others).
/// </summary>
public sealed partial class ShortcutSettingsViewModel : ViewModelBase
{
    private readonly ICloudTable<RoutingPreset> _matrixPresets;
    private readonly ICloudTable<Preset> _astPresets;
    private readonly ICloudTable<VwRoutingPreset> _vwPresets;
    private readonly ICloudTable<Data.MatrixMixer> _matrixMixers;
    private readonly ICloudTable<Group> _groups;
    private readonly ICloudTable<VwCascade> _cascades;
    /// <summary>
    /// Set when a drag starts and cleared by either drop command. A drop with nothing dragged is
    /// ignored.
    /// </summary>
    private ShortcutViewModel _dragged;

    internal ShortcutSettingsViewModel(ICloudTable<RoutingPreset> matrixPresets, ICloudTable<Preset> astPresets, ICloudTable<VwRoutingPreset> vwPresets,
        ICloudTable<Data.MatrixMixer> matrixMixers, ICloudTable<Group> groups, ICloudTable<VwCascade> cascades, ILogger<ShortcutSettingsViewModel> logger)
    {
        _matrixPresets = matrixPresets;
        _astPresets = astPresets;
        _vwPresets = vwPresets;
        _matrixMixers = matrixMixers;
        _groups = groups;
        _cascades = cascades;
        Logger = logger;
    }

    public override string Id => nameof(ShortcutSettingsViewModel);

    protected override ILogger Logger { get; }

    public ObservableCollection<ShortcutGroupViewModel> GroupedItems { get; } =
    [
        new(CategoryIds.Enabled, "Shortcuts"),
        new(CategoryIds.Disabled, "Other presets"),
    ];

    [ObservableProperty]
    private bool isBusy;

    public override async Task InitializeAsync(INavigationParameters parameters)
    {
        IsBusy = true;
        try
        {
            var items = new List<ShortcutViewModel>();
            await AddItems(items, _matrixPresets, _matrixMixers);
            await AddItems(items, _astPresets, _groups);
            await AddItems(items, _vwPresets, _cascades);
            // Enabled shortcuts keep their stored order. The others follow the order in which they
            // were loaded: _matrixPresets, then _astPresets, then _vwPresets.
            foreach (var item in items.Where(x => x.Preset.ShortcutId >= 0).OrderBy(x => x.Preset.ShortcutId))
                GroupedItems[0].Add(item);
            foreach (var item in items.Where(x => x.Preset.ShortcutId < 0))
                GroupedItems[1].Add(item);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static async Task AddItems<TPreset, TDevice>(List<ShortcutViewModel> items, ICloudTable<TPreset> presets, ICloudTable<TDevice> devices)
        where TPreset : IGenericPresetData
        where TDevice : IAlbetixDevice<eDeviceModels>
    {
        // Devices are indexed by Id, and ToDictionary throws if two of them share an Id.
        var byId = (await devices.GetAllItems().ToListAsync()).ToDictionary(x => x.Id);
        await foreach (var preset in presets.GetAllItems())
        {
            // Presets with no GroupId, or whose device is not in the table, are left out of both
            // groups.
            if (preset.GroupId is not null && byId.TryGetValue(preset.GroupId, out var device))
                items.Add(new ShortcutViewModel(preset, device.DeviceModel, device.Name, () => presets.UpsertItem(preset)));
        }
    }

    [RelayCommand]
    private void ItemDragged(ShortcutViewModel item) => _dragged = item;

    [RelayCommand]
    private void ItemDraggedOver(ShortcutViewModel item) { }

    [RelayCommand]
    private void ItemDragLeave(ShortcutViewModel item) { }

    /// <summary>
    /// The dragged item takes the place of the item it is dropped on.
    /// </summary>
    [RelayCommand]
    private void ItemDropped(ShortcutViewModel target)
    {
        if (_dragged is null || target is null || _dragged == target)
            return;
        // The dragged item is removed before the target's index is read, so it lands just before
        // the target. In A, B, C, dropping A on C gives B, A, C.
        var group = GroupedItems.First(g => g.Contains(target));
        GroupOf(_dragged).Remove(_dragged);
        group.Insert(group.IndexOf(target), _dragged);
        _dragged = null;
    }

    /// <summary>
    /// The dragged item goes to the end of the group it is dropped on.
    /// </summary>
    [RelayCommand]
    private void ItemDroppedToGroup(ShortcutGroupViewModel group)
    {
        if (_dragged is null || group is null)
            return;
        GroupOf(_dragged).Remove(_dragged);
        group.Add(_dragged);
        _dragged = null;
    }

    /// <summary>
    /// Throws if the item is in neither group.
    /// </summary>
    private ShortcutGroupViewModel GroupOf(ShortcutViewModel item) => GroupedItems.First(g => g.Contains(item));

    [RelayCommand]
    private async Task Save()
    {
        IsBusy = true;
        try
        {
            foreach (var group in GroupedItems)
            {
                for (var i = 0; i < group.Count; i++)
                {
                    // Position in the enabled group becomes the ShortcutId (0, 1, 2 and so on).
                    // Every other preset gets -1.
                    var shortcutId = group.Category == CategoryIds.Enabled ? i : -1;
                    // Only presets whose ShortcutId changed are written, so an untouched list
                    // saves nothing and just goes back.
                    if (group[i].Preset.ShortcutId == shortcutId)
                        continue;
                    group[i].Preset.ShortcutId = shortcutId;
                    await group[i].Save();
                }
            }
            await Navigation.GoBackAsync();
        }
        catch (Exception ex)
        {
            // A failed write stops the loop. Presets already written stay saved, and the page
            // stays open.
            HandleError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// A group of the shortcut list: the enabled shortcuts or the other presets.
/// </summary>
public sealed class ShortcutGroupViewModel(CategoryIds category, string name) : ObservableCollection<ShortcutViewModel>
{
    /// <summary>
    /// Save uses this to decide whether positions in the group become ShortcutIds.
    /// </summary>
    public CategoryIds Category { get; } = category;

    public string Name { get; } = name;
}

/// <summary>
/// One routing preset in the shortcut list, with the device it belongs to.
/// </summary>
public sealed class ShortcutViewModel(IGenericPresetData preset, eDeviceModels deviceModel, string deviceName, Func<Task> save)
{
    public IGenericPresetData Preset { get; } = preset;

    public eDeviceModels DeviceModel { get; } = deviceModel;

    public string DeviceName { get; } = deviceName;

    public string PresetTitle => Preset.Name;

    /// <summary>
    /// Writes Preset back to the table it was read from.
    /// </summary>
    public Func<Task> Save { get; } = save;
}
