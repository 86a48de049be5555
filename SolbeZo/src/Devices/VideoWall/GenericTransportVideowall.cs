using System;
using System.Threading;
using System.Threading.Tasks;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using SolbeZo.Shared;
using System.Timers;

namespace SolbeZo.Devices.VideoWall
{
    /// <summary>
    /// This Video Wall takes a generic transport and a generic command object and is meant to speed up
    /// the Device creation process.
    /// </summary>
    internal abstract class GenericTransportVideowall<TData, TConnectorData, TVwDest, TVwParams, TPreset, TContainer, TReq, TResp, TTransport, TCommander> : GenericVideowall<TData, TConnectorData, TVwDest, TVwParams, TPreset>, IAsyncDisposable where TData : IAlbetixDevice<eDeviceModels>
                                                                                                                                                                                where TConnectorData : IConnector
                                                                                                                                                                                where TVwDest : IVwGroup
                                                                                                                                                                                where TVwParams : IVideoWallDestinationParameters
                                                                                                                                                                                where TPreset : IGenericVwPresetData
                                                                                                                                                                                where TContainer : GenericRequestContainer<TReq, TResp>
                                                                                                                                                                                where TTransport: ITransport<TContainer,TReq,TResp>
                                                                                                                                                                                where TCommander : IVideowallCommander<TContainer, TReq, TResp, TConnectorData, TConnectorData, TVwDest, TVwParams>

    {
        // Every request in this class goes through this transport, including polls, routes and the
        // queue clearing on disable.
        protected readonly TTransport transport;
        protected TCommander _commander { get; }
        protected readonly ICloudTable<TVwParams> _destinationParameters;
            

        // All three dependencies are required, and a null one throws here instead of failing later
        // on the first route or poll.
        public GenericTransportVideowall(TTransport transport, TCommander commander, ICloudTable<TVwParams> destinationParameters)
        {
            Guard.IsNotNull(transport, nameof(transport));
            Guard.IsNotNull(commander, nameof(commander));
            Guard.IsNotNull(destinationParameters, nameof(destinationParameters));

            this.transport = transport;
            _commander = commander;
            _destinationParameters = destinationParameters;
            // Requests the commander makes on its own go out through the transport too.
            _commander.SendRequestFromCommander += request => this.transport.SendRequest(request).FireAndForgetSafeAsync(this);
        }

        public override async Task Route(eSignalType[] type, IConnectorBase source, TVwDest group)
        {
            // This device's places in the wall (its destination parameters) are read as an async
            // stream, so commands go out one at a time in stream order.
            await foreach (var dest in _destinationParameters.GetItems(x => x.VideowallId == group.Id && x.DestinationId == Id))
            {
                // We just want to submit the command here. If the destination group needs to be recalled, this is handled elsewhere.
                if (this is IWithSyncHandler { SyncState: true })
                {
                    Debug.WriteLine("Casset should auto sync");
                    // With sync off, the wall is skipped without any request being sent.
                    await transport.SendRequest(_commander.Route(source, dest));
                }
            }
        }

        public override async Task Route(eSignalType type, TConnectorData source, params TConnectorData[] destinations)
        {
            // All destinations run at once, so the order in which their requests reach the wall is
            // not fixed.
            await Task.WhenAll(destinations.Select(async dest =>
            {
                // A destination is routed only when taking it out of the video wall reports
                // success; a false result skips that destination without an error.
                if (await DisableVideoWall(dest))
                {
                    await transport.SendRequest(_commander.Route(source, dest));
                }
                
            }));
        }

        private CancellationTokenSource cts;

        /// <summary>
        /// A second call returns at once (each poll tick calls it). The poll timer starts with the
        /// transport when the commander can poll.
        /// </summary>
        public override async Task Enable(CancellationToken ct = default)
        {
            if (Enabled) return;
            Enabled = true;
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            await transport.Enable();
            if (_commander.PollAvailiable)
            {
                pollTimer = new System.Timers.Timer(_commander.PollRate);
                pollTimer.Elapsed += OnTimedEvent;
                pollTimer.Enabled = true;
            }
        }

        public override async Task Disable()
        {
            // Guarded by Enabled, so a second call, including the one from DisposeAsync, does
            // nothing.
            if (Enabled)
            {
                // We are cancelling this task because it could cause any issues with the unlock command not being the last thing
                // executed. But this device could be remote and we wouldn't want to leave the device unlocked if we were swapping to 
                // design.  
                Enabled = false;
                // Cancels before the transport is disabled, so pending work stops before the
                // connection goes down.
                this.cts.Cancel();
                await transport.Disable();

                // The timer is disposed only when polling is supported and a timer exists, and it
                // is never recreated here.
                if (_commander.PollAvailiable && pollTimer != null)
                {
                    pollTimer.Enabled = false;
                    pollTimer.Dispose();

                }

                // Clears requests still waiting in the queue, so none of them go out after a later
                // re-enable.
                lock (transport.SendQueue) transport.SendQueue.Clear();
            }
        }

        /// <summary>
        /// Polling is going to be responsible for grabbing the routing state and... I guess that is about it. 
        /// This could be useful if we wanted to poll a wall while we are on the advanced screen in design
        /// </summary>
        public override async Task Poll()
        {
            // Walls whose commander cannot poll return at once without sending anything.
            if (_commander.PollAvailiable)
            {
                await transport.SendRequest(_commander.Poll());
            }
        }

        private System.Timers.Timer pollTimer;

        // There is some overlap between the IAsyncDisposable and the Disable methods
        /// <summary>
        /// Full disposal happens when you exit design mode, and when you change control systems.
        /// </summary>
        public virtual async ValueTask DisposeAsync()
        {
            // Disposal only runs Disable, so a disposed instance holds no extra state beyond a
            // disabled one.
            await Disable();
        }

        private async Task addPollToQueue()
        {
            
            // If there is an unlock message in the queue sending a new request is going to cause a conflict and we just need to wait until it's gone before we can
            // look for a new state.
            if (transport.SendQueue.All(x => x.Type != eRequestType.Response))
            {
                await Enable();
                await transport.SendRequest(_commander.Poll());

            }
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // Timer callbacks are synchronous, so the async poll is fired and its faults are
            // passed to this device's error handling instead of being awaited.
            addPollToQueue().FireAndForgetSafeAsync(this);
        }
    }
}
