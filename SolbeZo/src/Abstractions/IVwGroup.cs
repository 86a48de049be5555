/*
 * Declares stored videowall group rows: a base connector row with a settable group id, a cascade
 * form adding a mode, and an over-IP form adding display size, grid counts, rotation and wall
 * type.
 */
using SolbeZo.Shared;
using System;

namespace SolbeZo.Abstractions
{
    internal interface IVwGroup : IConnectorBase, ITableData, IWithGroupIdSetter
    {
    }

    internal interface IVwGroupCascade : IVwGroup
    {
        public int Mode { get; set; }
    }

    internal interface IVwGroupOverIp : IVwGroup
    {
        public int DisplayHeight { get; set; }

        public int DisplayWidth { get; set; }

        public int VertCount { get; set; }

        public int HorCount { get; set; }

        public eVideowallRotationModes Rotation { get; set; }

        public eVideowallType Type { get; set; }
    }
}
