/*
 * Checks the collection, colour and hex helpers on small fixed inputs. Item stands for the
 * observed objects, and Model for the incoming data that UpdateCollection maps onto them.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Shared;

namespace SolbeZo.Tests;

/// <summary>
/// Rules of the shared part that the device lists, the drivers and the colour editing rest on.
/// </summary>
public partial class SharedRulesTests
{
    sealed partial class Item : ObservableObject, IWithId, IEquatable<Item>, IDisposable
    {
        public Item(string id, string name) { Id = id; this.name = name; }
        public string Id { get; }
        [ObservableProperty] private string name;
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
        /// <summary>
        /// Equality goes by Id only, so an Item with the same Id but another Name counts as the
        /// same item.
        /// </summary>
        public bool Equals(Item other) => other?.Id == Id;
    }

    record Model(string Id, string Name) : IWithId;

    [Fact]
    public void UpdateCollection_replaces_known_adds_new_and_removes_missing()
    {
        var old = new Item("a", "old a");
        var gone = new Item("b", "b");
        var list = new TrulyObservableCollection<Item>(new[] { old, gone });

        // Starting from a and b, the models a and c should leave a with the new name, add c and
        // drop b.
        list.UpdateCollection(new[] { new Model("a", "new a"), new Model("c", "c") }, m => new Item(m.Id, m.Name));

        Assert.Equal(new[] { "a", "c" }, list.Select(x => x.Id));
        Assert.Equal("new a", list[0].Name);
        // The dropped item has been disposed, as its Disposed flag records.
        Assert.True(gone.Disposed);

        // Items that arrive through a range replace are observed like the others.
        string changed = null;
        list.ItemPropertyChanged += (s, e) => changed = ((Item)s).Id;
        list.UpdateCollection(new[] { new Model("d", "d") }, m => new Item(m.Id, m.Name));
        Assert.Equal("d", Assert.Single(list).Id);
        list[0].Name = "renamed";
        Assert.Equal("d", changed);
    }

    [Theory]
    [InlineData("#FF2080BF", "#FF2080BF")]
    [InlineData("2080BF", "#FF2080BF")]
    [InlineData("#80FF0000", "#80FF0000")]
    public void Colour_hex_round_trips_through_the_channels(string hex, string expected)
    {
        // For 2080BF there are no alpha digits, and the expected #FF2080BF shows the alpha read as
        // FF.
        var (r, g, b, a) = hex.FromHex();
        Assert.Equal(expected, ColorExtensions.GetColorHex(r, g, b, a));
    }

    /// <summary>
    /// The case #12345 has five digits, and both cases must give -1 in all four channels.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("#12345")]
    public void Colour_hex_of_a_wrong_length_gives_the_unset_sentinel(string hex)
        => Assert.Equal((-1d, -1d, -1d, -1d), hex.FromHex());

    [Fact]
    public void Hex_bytes_parse_both_cases_and_refuse_an_odd_length()
    {
        // Upper and lower case digits parse alike, while ToHex writes lower case.
        Assert.Equal(new byte[] { 0x1F, 0xAB, 0x00 }, "1Fab00".HexToBytes());
        Assert.Equal("1fab00", new byte[] { 0x1F, 0xAB, 0x00 }.ToHex());
        // An odd count of digits gives an empty array rather than an exception.
        Assert.Empty("ABC".HexToBytes());
    }
}
