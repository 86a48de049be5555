/*
 * Common base for video wall devices: it keeps the Enabled flag, logs errors, raises routing
 * feedback and compares devices by Id, leaving identity, routing, enabling, polling and wall setup
 * to subclasses. Subclasses report route changes through InvokeFeedback, since the Feedback event
 * can only be raised from inside this class.
 */
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using static SolbeZo.Abstractions.IMatrixMixer;

namespace SolbeZo.Devices.VideoWall
{
    internal abstract class GenericVideowall<TData, TConnectorData, TVwDest, TVwParams, TPreset> : ObservableObject, IVideoWallDevice<TData, TConnectorData, TConnectorData, TVwDest, TVwParams, TPreset> where TData : IAlbetixDevice<eDeviceModels> where TConnectorData : IConnector where TVwDest : IVwGroup where TVwParams : IVideoWallDestinationParameters where TPreset : IGenericVwPresetData
    {
        protected abstract ILogger _logger { get; }
        public abstract string Id { get; }
        public abstract eDeviceModels Model { get; }
        public abstract Task Enable(CancellationToken ct = default);
        public abstract Task Disable();
        /// <summary>
        /// Set only here and in subclasses; the transport subclass checks it so that repeated
        /// Enable or Disable calls do nothing.
        /// </summary>
        public bool Enabled { get; protected set; }
        protected Func<Task> CustomEnableRoutine { get; set; }
        public abstract IEnumerable<TConnectorData> Sources { get; }
        public abstract IEnumerable<TConnectorData> Destinations { get; }
        public abstract TData Data { get; }
        public abstract IReadOnlyDictionary<TConnectorData, TConnectorData> RoutingState { get; }

        public void HandleError(Exception ex)
        {
            // The empty message template leaves the exception itself as the content of the log
            // entry.
            _logger.LogError(ex, "");
        }

        public abstract Task Poll();
        public abstract IList<TVwDest> WallDeviceGroups { get; }

        protected void InvokeFeedback(MatrixMixerRouteEventArgs args)
        {
            // With no subscribers, the null-conditional call raises nothing.
            Feedback?.Invoke(args);
        }

        public abstract Task Route(eSignalType Type, TConnectorData source, TConnectorData destination);
        public abstract Task Route(TPreset preset);
        public abstract Task Route(eSignalType Type, TConnectorData source, params TConnectorData[] destinations);
        /// <summary>
        /// Routes one source to a whole wall group, for the signal types given as an array.
        /// </summary>
        public abstract Task Route(eSignalType[] Type, IConnectorBase source, TVwDest group);
        public abstract string Name { get; }
        public abstract void UpdateFromModel(TData data);
        public abstract bool Authorized { get; }
        public abstract bool Online { get; }
        public abstract bool HasOnlineProperty { get; }
        public abstract Task<bool> EnableVideoWall(TConnectorData destination, TVwParams parameters, CancellationToken ct = default);
        /// <summary>
        /// A true result lets the transport subclass send the route for that destination; false
        /// skips it.
        /// </summary>
        public abstract Task<bool> DisableVideoWall(TConnectorData destination, CancellationToken ct = default);
        public abstract Task<bool> DisableVideoWall(TVwDest destination, CancellationToken ct = default);

        public event RoutingFeedback Feedback;
        public event FailedToConnect FailedToConnect;

        public bool Equals(IVideoWallDevice<TData, TConnectorData, TConnectorData, TVwDest, TVwParams, TPreset>? other)
        {
            if (other is null) return false;

            // Equality rests on Id alone, using ordinal string comparison, so two instances with
            // the same Id match whatever else differs.
            return Id.Equals(other.Id);
                
        }
    }
}
