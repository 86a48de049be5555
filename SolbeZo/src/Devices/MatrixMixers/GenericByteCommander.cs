#pragma warning disable CS8618
using CommunityToolkit.Mvvm.ComponentModel;
using SolbeZo.Abstractions;
using SolbeZo.Transports;
using SolbeZo.Shared;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// Base of the commanders whose requests and replies are bytes (the UDP and the TCP ones). Device
/// facts are read through from the current data model, while routing is kept locally per output.
/// Observable, so a commander can report state of its own (a switcher's power).
/// </summary>
internal abstract class GenericByteCommander : ObservableObject, IGenericMatrixMixerCommander<GenericRequestContainer<byte[], byte[]>, byte[], byte[]>
{
    public string Id { get => _data.Id; }

    #region ICommanderBase
    public int InputCount { get => _data.InputCount; }
    public int OutputCount { get => _data.OutputCount; }
    public Dictionary<int, int> RoutingState { get; private set; }
    public string IP { get => _data.Hostname; }
    public int Port { get => _data.Port; }
    /// <summary>
    /// The poll interval is in milliseconds, so 5000 means one poll every five seconds.
    /// </summary>
    public virtual int PollRate => 5000;
    public virtual ushort QueueRate => 1000;
    public ushort MaxConnections { get; } = 1;
    /// <summary>
    /// True: feedback that arrives while a route is still queued is dropped, since the device
    /// reports the state from before that route.
    /// </summary>
    public virtual bool SkipFeedbackIfRouteIsInQueue => true;
    public eDeviceModels Model { get => _data.DeviceModel; }
    public abstract bool PollAvailiable { get; }
    public abstract bool RoutingWithDictionaryIsSupported { get; }
    public abstract bool RoutingWithArrayIsSupported { get; }
    public abstract void ParseResponse(byte[] ReceivedData);

    protected IMatrixMixer _data { get; set; }
    public event EventHandler<MatrixMixerRouteEventArgs> Feedback;

    protected void OnFeedback(MatrixMixerRouteEventArgs args)
    {
        Feedback?.Invoke(this, args);
    }

    public event SendFromCommander<GenericRequestContainer<byte[], byte[]>, byte[], byte[]> SendRequestFromCommander;

    protected void OnSendRequestFromCommander(GenericRequestContainer<byte[], byte[]> args)
    {
        // This is invoked without a null check, so a handler must be attached before any request
        // is raised.
        SendRequestFromCommander(args);
    }
    #endregion
    protected GenericByteCommander(IMatrixMixer data)
    {
        UpdateModel(data);
    }

    public virtual void UpdateModel(IMatrixMixer data)
    {
        _data = data;
        // The table is rebuilt only when the output count changes, so a model update with the same
        // count keeps the known routes. Keys run 1..OutputCount and 0 means no input is known yet.
        if (RoutingState == null || RoutingState.Count() != OutputCount)
        {
            RoutingState = new Dictionary<int, int>(OutputCount);
            for (int i = 1; i <= OutputCount; i++)
            {
                RoutingState[i] = 0;
            }
        }
    }

    public abstract GenericRequestContainer<byte[], byte[]> Poll();

    public abstract GenericRequestContainer<byte[], byte[]> Route(int Input, int Output, eSignalType Type = eSignalType.Audio);

    public abstract GenericRequestContainer<byte[], byte[]> Route(int Input, IEnumerable<int> Output, eSignalType Type = eSignalType.Audio);

    public abstract GenericRequestContainer<byte[], byte[]> Route(Dictionary<int, int> RoutingState, eSignalType Type = eSignalType.Audio);
}
