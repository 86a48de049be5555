using SolbeZo.Shared;

namespace SolbeZo.Data.VideoWall
{
    /// <summary>
    /// One device of a cascade, reached at Hostname and Port.
    /// </summary>
    public class VwDevice : AlbetixDevice<eDeviceModels>
    {
        public string CascadeId { get; set; }

        public string Hostname { get; set; }

        public ushort Port { get; set; }
    }
}
