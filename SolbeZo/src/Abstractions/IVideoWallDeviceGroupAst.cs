/*
 * Narrows the videowall group to node sources with horizontal and vertical counts; UpdateModel
 * replaces id, name, size, parameters and color in one call.
 */
using SolbeZo.Data.VideoWall;
using System.Collections.Generic;

namespace SolbeZo.Abstractions
{
    internal interface IVideoWallDeviceGroupAst<P,S> : IVideoWallDeviceGroup<P,S>
        where P : IVideoWallDestinationParameters
        where S : INodeData
    {
        public int HorCount { get; }
        public int VertCount { get; }

        void UpdateModel(string Id, string Name, int HorCount, int VertCount, IEnumerable<P> newParams, string ButtonColor);
    }
}
