/*
 * Declares videowall devices built on matrix mixers: a device holds its wall groups, routes a
 * source to a wall for several signal types at once, and enables or disables wall mode on a single
 * destination or a whole wall group, reporting success as a bool. A second interface lets a group
 * of such devices act as one videowall device, with typed members in an observable collection.
 */
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal interface IVideoWallDevice<TData, TSource, TDest, TVwDest, TVwParams, TPreset> : IMatrixMixer<TData, TSource, TDest, TPreset>,
        IEquatable<IVideoWallDevice<TData, TSource, TDest, TVwDest, TVwParams, TPreset>>, IWithRoutingFeedback
        where TData : IAlbetixDevice<eDeviceModels>
        where TSource : IConnectorBase
        where TDest : IConnectorBase
        where TVwDest : IVwGroup
        where TVwParams : IVideoWallDestinationParameters
        where TPreset : IGenericVwPresetData
    {
        public IList<TVwDest> WallDeviceGroups { get;  }

        /// <summary>
        /// Takes an array of signal types and any IConnectorBase source, not only TSource.
        /// </summary>
        Task Route(eSignalType[] type, IConnectorBase source, TVwDest videowall);
        Task<bool> EnableVideoWall(TDest destination, TVwParams parameters, CancellationToken ct = default);

        Task<bool> DisableVideoWall(TDest destination, CancellationToken ct = default);
        Task<bool> DisableVideoWall(TVwDest destination, CancellationToken ct = default);
    }

    internal interface IVideoWallDevices<TGroupData, TData, TDevice, TSource, TDest, TVwDest, TVwParams, TPreset> : IVideoWallDevice<TGroupData, TSource, TDest, TVwDest, TVwParams, TPreset>
        where TGroupData : IAlbetixGroupDevice<eDeviceModels, TData>
        where TData : IAlbetixDevice<eDeviceModels>
        where TDevice : IVideoWallDevice<TData, TSource, TDest, TVwDest, TVwParams, TPreset>
        where TSource : IConnector
        where TDest : IConnector
        where TVwDest : IVwGroup
        where TVwParams : IVideoWallDestinationParameters
        where TPreset : IGenericVwPresetData
    {
        /// <summary>
        /// Uses new to hide an inherited Devices member with one typed to the member devices.
        /// </summary>
        new public TrulyObservableCollection<TDevice> Devices { get; }
    }
}
