using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using SolbeZo.Stubs.Devices;
using SolbeZo.Tests.Ast;
using SolbeZo.ViewModel;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests;

/// <summary>
/// An AST group's routing preset, from its device page: saved with a name, listed, then recalled
/// on the nodes.
/// </summary>
public class AstPresetJobsTests
{
    [Fact]
    public async Task An_ast_preset_is_saved_from_the_device_page_and_recalled_on_the_nodes()
    {
        using var camera = new AstNode(AstRole.Tx);
        using var screen = new AstNode(AstRole.Rx);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        // The group loads its node rows when it appears, so they are stored first.
        var id = Guid.NewGuid().ToString();
        var nodes = run.Resolve<ICloudTable<Node>>();
        var tx = await nodes.CreateItem(AstRig.Row(id, camera, "Camera"));
        var rx = await nodes.CreateItem(AstRig.Row(id, screen, "Screen"));
        var row = await run.Resolve<ICloudTable<Group>>().CreateItem(new Group("Lab", "") { Id = id });
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == row.Id));
        var device = devices.Single(d => d.Id == row.Id);
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        await AppRun.Until(() => device.Sources.Value.Count == 1 && device.Destinations.Value.Count == 1);

        await OnUi(() => device.AddPresetCommand.ExecuteAsync(null));
        await run.UntilPage("AstPreset");
        var preset = (IAddPresetViewModel)run.CurrentPage.BindingContext;
        var editor = (IElementEditor)preset;
        var destinations = ((IPresetViewModel<Preset>)preset).Destinations;
        await AppRun.Until(() => destinations.Count == 1);
        Assert.False(editor.SaveCommand.CanExecute(null));
        await OnUi(async () =>
        {
            ((BasePresetViewModel<Preset>)preset).Name = "Talk";
            destinations[0].Enabled = true;
            await destinations[0].SelectSourceCommand.ExecuteAsync(preset.Sources.Value.Single());
            editor.SaveCommand.NotifyCanExecuteChanged();
            await editor.SaveCommand.ExecuteAsync(null);
        });

        // Back on the device page, its list shows the stored preset; recalling it routes the receiver.
        await AppRun.Until(() => device.Presets.Any(p => p.Name == "Talk"));
        var stored = Assert.Single(await run.Resolve<ICloudTable<Preset>>().GetAllItems().ToListAsync());
        var pair = Assert.Single(await run.Resolve<ICloudTable<NodePresetPair>>().GetAllItems().ToListAsync());
        Assert.Equal((stored.Id, tx.Id, rx.Id, row.Id), (pair.PresetId, pair.SourceId, pair.DestinationId, stored.GroupId));
        await AppRun.Until(() => ((SolbeZo.ViewModel.AST.AstSource)device.Sources.Value.Single()).Model.StreamIp == camera.StreamIp);
        await OnUi(() => device.RecallPresetCommand.ExecuteAsync(device.Presets.Single()));
        Assert.True(await screen.WaitUntilAsync(() => screen.ConnectedTo == camera, TimeSpan.FromSeconds(15)));
    }
}
