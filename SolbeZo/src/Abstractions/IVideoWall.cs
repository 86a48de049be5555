/*
 * Declares videowall destination parameters as table rows linking a destination id to a videowall
 * id, with a cascade variant adding an integer mode.
 */
using SolbeZo.Data.VideoWall;

namespace SolbeZo.Abstractions
{
    internal interface IVideoWallDestinationParameters : ITableData
    {
        public string DestinationId { get; set; }
        public string VideowallId { get; set; }
    }

    internal interface IVideoWallDestinationParametersCascade : IVideoWallDestinationParameters
    {
        public int Mode { get; set; }
    }
}
