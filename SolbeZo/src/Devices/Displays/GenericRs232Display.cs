using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolbeZo.Devices.Displays;

#nullable enable

/// <summary>
/// Defines a generic display object that communicates over RS232, implementing the IGenericDisplay interface.
/// This is an abstract class, the components specific commands are imput in the class that will inherit it
/// </summary>
internal abstract class GenericRs232Display : ObservableObject, IGenericDisplay
{
    private readonly IGenericDisplayCommander commander;
    private readonly IErrorHandler errorHandler;
    private readonly IRs232 deviceLink;
    private bool state;

    public abstract eDisplayModel Model { get; }

    public string Id { get; }

    public string GroupId { get; }

    public string ReceiverId { get; }

    public GenericRs232Display(string id, string groupId,
                             string receiverId,
                             IGenericDisplayCommander genericDisplayCommander,
                             IRs232 deviceLink, IErrorHandler errorHandler)
    {
        // Null arguments are rejected before the link event is subscribed, so a half-built display
        // never receives power requests. Id alone is not checked and may be null.
        this.deviceLink = deviceLink ?? throw new ArgumentException(nameof(deviceLink));
        this.errorHandler = errorHandler ?? throw new ArgumentException(nameof(errorHandler));
        commander = genericDisplayCommander ?? throw new ArgumentException(nameof(genericDisplayCommander));
        GroupId = groupId ?? throw new ArgumentException(nameof(groupId));
        ReceiverId = receiverId ?? throw new ArgumentException(nameof(receiverId));
        Id = id;
        // Subscribing here makes the link hold a reference to this display for as long as the link
        // lives.
        this.deviceLink.InvokePowerSequence += DeviceLink_InvokePowerSequence;
    }

    public bool State
    {
        get => state;
        // SetProperty raises change notification only when the value actually differs.
        private set => SetProperty(ref state, value);
    }

    /// <summary>
    /// Runs only when the link asks for its power sequence. A display already marked on is left
    /// alone, so repeated requests send nothing.
    /// </summary>
    private void DeviceLink_InvokePowerSequence()
    {
        //this is for showing the operator how to turn on the directly connected display
        if (!State)
        {
            // Passing default means this send can never be cancelled. Failures go to errorHandler
            // instead of the event raiser.
            SetPower(true, default).FireAndForgetSafeAsync(errorHandler);
        }
    }

    /// <summary>
    /// State changes only after the RS232 send completes. If the send throws, State keeps its old
    /// value.
    /// </summary>
    public async Task<bool> SetPower(bool state, CancellationToken cts)
    {
        await deviceLink.Rs232Send(commander.SetPower(state), cts);
        State = state;
        return state;
    }
}
