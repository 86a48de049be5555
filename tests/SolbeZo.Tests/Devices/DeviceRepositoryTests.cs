using System.Collections.Specialized;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Devices.MatrixMixers;
using SolbeZo.Shared;
using Xunit.Abstractions;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// The matrix mixer repository follows the stored rows: one device per row, changed in place or
/// rebuilt when its address changes, removed with its row.
/// </summary>
public class DeviceRepositoryTests(ITestOutputHelper output)
{
    [Fact]
    public async Task The_devices_follow_the_stored_rows()
    {
        await using var harness = await DeviceHarness.StartAsync(output);
        var repository = harness.MatrixMixers;
        var changes = new List<NotifyCollectionChangedAction>();
        repository.UpdateViewModels += e => changes.Add(e.Action);
        var table = harness.Cloud.GetTable<MatrixMixer>();

        // Nothing listens on port 1; none of these devices is enabled, so none is dialled.
        var telnet = await harness.StoreMatrixMixer(eDeviceModels.BL4X4HDBTHD22, 1);
        var udp = await harness.StoreMatrixMixer(eDeviceModels.BL16X164K, 1);
        // A model no driver runs is left out, and the others are built all the same.
        var noDriver = await harness.StoreMatrixMixer(eDeviceModels.BLPROMIX3232, 1);
        await repository.UpdateFromConfig();

        Assert.Equal(2, repository.Count());
        Assert.IsType<BL4X4HDBTHD22>(repository.Get(telnet.Id));
        Assert.IsType<BL16X164K>(repository.Get(udp.Id));
        Assert.Null(repository.Get(noDriver.Id));
        Assert.Equal([NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Add], changes);
        Assert.Equal(typeof(IConcreteMatrixMixer), repository.Type);
        Assert.Equal(typeof(MatrixMixer), ((IDeviceRepository)repository).ArgumentType);

        // A rename reaches the running device.
        var device = repository.Get(telnet.Id);
        var renamed = await table.GetItem(telnet.Id);
        renamed.Name = "Rack A";
        await table.UpdateItem(renamed);
        Assert.Same(device, repository.Get(telnet.Id));
        Assert.Equal("Rack A", device.Name);
        Assert.Equal(NotifyCollectionChangedAction.Replace, changes[^1]);

        // A new address gets a new device in the old one's place.
        var moved = await table.GetItem(telnet.Id);
        moved.Port = 2;
        await table.UpdateItem(moved);
        var rebuilt = repository.Get(telnet.Id);
        Assert.NotSame(device, rebuilt);
        Assert.Equal(2, rebuilt.Data.Port);
        Assert.Equal(2, repository.Count());

        // So does an address edited on the device's own row.
        rebuilt.Data.Hostname = "127.0.0.2";
        await table.UpdateItem(rebuilt.Data);
        Assert.NotSame(rebuilt, repository.Get(telnet.Id));
        Assert.Equal("127.0.0.2", repository.Get(telnet.Id).Data.Hostname);

        // A row created later gets its device; a deleted row loses it.
        var later = await harness.StoreMatrixMixer(eDeviceModels.SXMX0808, 1);
        Assert.IsType<SXMX>(repository.Get(later.Id));
        await table.DeleteItem(udp.Id);
        Assert.Null(repository.Get(udp.Id));
        Assert.Equal(NotifyCollectionChangedAction.Remove, changes[^1]);

        // Reading the table again changes nothing.
        changes.Clear();
        await repository.UpdateFromConfig();
        Assert.Equal(2, repository.Count());
        Assert.Empty(changes.Where(c => c != NotifyCollectionChangedAction.Replace));
    }

    [Fact]
    public async Task Devices_added_after_EnableAll_are_enabled()
    {
        await using var harness = await DeviceHarness.StartAsync(output);
        var repository = harness.MatrixMixers;
        var first = await harness.StoreMatrixMixer(eDeviceModels.HDBTHD20, 1);
        await repository.UpdateFromConfig();
        await repository.EnableAll();
        Assert.True(repository.Get(first.Id).Enabled);

        var second = await harness.StoreMatrixMixer(eDeviceModels.ZCSE_808, 1);
        Assert.True(await Eventually.True(() => repository.Get(second.Id)?.Enabled == true));

        await repository.DisableAll();
        Assert.All(repository.Devices, d => Assert.False(d.Enabled));
    }
}
