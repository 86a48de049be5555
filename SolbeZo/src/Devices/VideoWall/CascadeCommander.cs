// The cascade devices' own command set is not in this code. Each request here is one plain text line
// instead, the request's kind and its values ("route input=2 output=3"), which stands in for that
// command set; the video-wall stand-in (stubs/Devices/VideoWallListener.cs) reads these lines and
// answers a poll with the lines of its state.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;
using SolbeZo.Transports;

namespace SolbeZo.Devices.VideoWall;

/// <summary>
/// Builds the requests of one cascade device and reads its answers: the state lines a poll returns
/// (routes, sync, edge, mirror, rotation) are kept here, and Answered tells the device.
/// </summary>
internal sealed class CascadeCommander : IVideowallCommander<GenericRequestContainer<byte[], byte[]>, byte[], byte[], VwConnector, VwConnector, VwGroups, VwParameters>
{
    public CascadeCommander(VwDevice data)
    {
        // A host name is looked up once; one that cannot be resolved gets an address no connection
        // reaches.
        if (!IPAddress.TryParse(data.Hostname, out var address))
        {
            try
            {
                address = Dns.GetHostAddresses(data.Hostname ?? "").FirstOrDefault() ?? IPAddress.None;
            }
            catch (SocketException)
            {
                address = IPAddress.None;
            }
        }
        Endpoint = new IPEndPoint(address, data.Port);
    }

    public IPEndPoint Endpoint { get; }
    public int QueueRate => 100;
    public int PollRate => 2000;
    public bool PollAvailiable => true;

    /// <summary>Output number to input number, as last reported.</summary>
    public ConcurrentDictionary<int, int> Routes { get; } = new();
    public ConcurrentDictionary<int, eMirrorModes> Mirrors { get; } = new();
    public ConcurrentDictionary<int, eRotationState> Rotations { get; } = new();
    public bool Sync { get; private set; }
    /// <summary>The device's place in a wall (an eVwMode), 0 when it is in none, as last reported.</summary>
    public int Place { get; private set; }
    public int X { get; private set; }
    public int Y { get; private set; }

    public event SendFromCommander<GenericRequestContainer<byte[], byte[]>, byte[], byte[]> SendRequestFromCommander;

    /// <summary>Raised after each answer has been read.</summary>
    public event Action Answered;

    public GenericRequestContainer<byte[], byte[]> Poll() => Request(eRequestType.Poll, "poll");

    public GenericRequestContainer<byte[], byte[]> Route(VwConnector source, VwConnector destination) =>
        Request(eRequestType.Route, $"route input={source.Number} output={destination.Number}");

    /// <summary>The source on every output of the device, shown in its place of the wall.</summary>
    public GenericRequestContainer<byte[], byte[]> Route(IConnectorBase source, VwParameters destination) =>
        Request(eRequestType.Splice, $"splice input={source.Number} place={destination.Mode}");

    /// <summary>The device's place in a wall (an eVwMode); 0 takes it out of the wall.</summary>
    public GenericRequestContainer<byte[], byte[]> Mode(int place) => Request(eRequestType.Mode, $"mode place={place}");

    public GenericRequestContainer<byte[], byte[]> SetSync(bool state) => Request(eRequestType.Sync, $"sync state={(state ? "on" : "off")}");

    public GenericRequestContainer<byte[], byte[]> Edge(int x, int y) => Request(eRequestType.Edge, $"edge x={x} y={y}");

    public GenericRequestContainer<byte[], byte[]> Mirror(int output, eMirrorModes mode) => Request(eRequestType.Mirror, $"mirror output={output} mode={mode}");

    public GenericRequestContainer<byte[], byte[]> Rotation(int output, eRotationState state) => Request(eRequestType.Rotation, $"rotation output={output} state={state}");

    private static GenericRequestContainer<byte[], byte[]> Request(eRequestType type, string line) =>
        new() { Type = type, Request = Encoding.ASCII.GetBytes(line + "\n") };

    /// <summary>
    /// Reads the state lines of an answer; a line of another kind is skipped.
    /// </summary>
    public void ParseResponse(byte[] response)
    {
        foreach (var line in Encoding.ASCII.GetString(response).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = line.Split(' ');
            var values = words.Skip(1).Select(w => w.Split('=')).ToDictionary(w => w[0], w => w[1]);
            switch (words[0])
            {
                case "route":
                    Routes[int.Parse(values["output"])] = int.Parse(values["input"]);
                    break;
                case "sync":
                    Sync = values["state"] == "on";
                    break;
                case "mode":
                    Place = int.Parse(values["place"]);
                    break;
                case "edge":
                    X = int.Parse(values["x"]);
                    Y = int.Parse(values["y"]);
                    break;
                case "mirror":
                    Mirrors[int.Parse(values["output"])] = Enum.Parse<eMirrorModes>(values["mode"]);
                    break;
                case "rotation":
                    Rotations[int.Parse(values["output"])] = Enum.Parse<eRotationState>(values["state"]);
                    break;
            }
        }
        Answered?.Invoke();
    }
}
