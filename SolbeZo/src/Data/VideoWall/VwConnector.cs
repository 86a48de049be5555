using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.Data.VideoWall
{
    /// <summary>
    /// An input or output of a cascade device; GroupId is the VwDevice's id.
    /// </summary>
    public class VwConnector : TableData, IConnector, IWithNameSetter, IWithEnableSetter
    {
        public string UserId { get; set; }

        public string Name { get; set; }

        public eNodeType Type { get; set; }

        public int Number { get; set; }

        public bool Enabled { get; set; }

        public string ButtonColor { get; set; }

        public string GroupId { get; set; }
    }
}
