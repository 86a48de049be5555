/*
 * Narrows the videowall group to cascade parameters with a settable mode and equality between
 * groups; UpdateModel replaces id, name, mode, parameters and color together.
 */
using SolbeZo.Data.VideoWall;
using System;
using System.Collections.Generic;

namespace SolbeZo.Abstractions
{
    internal interface IVideoWallDeviceGroupCascade<P, S> : IVideoWallDeviceGroup<P, S>, IEquatable<IVideoWallDeviceGroupCascade<P, S>>
        where P : IVideoWallDestinationParametersCascade
        where S : IConnector
    {
        public int Mode { get; set; } 

        void UpdateModel(string id, string name, int mode, IEnumerable<P> parameters, string color);
    }
}
