using SolbeZo.Abstractions;

namespace SolbeZo.Data.VideoWall
{
    /// <summary>
    /// The mode of one cascade device (DestinationId) within a wall (VideowallId).
    /// </summary>
    public class VwParameters : TableData, IVideoWallDestinationParametersCascade
    {
        public string DestinationId { get; set; }

        public string VideowallId { get; set; }

        public int Mode { get; set; }
    }
}
