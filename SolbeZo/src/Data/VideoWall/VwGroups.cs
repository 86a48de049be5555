using SolbeZo.Abstractions;

namespace SolbeZo.Data.VideoWall
{
    /// <summary>
    /// A wall of a cascade in one of its modes; GroupId is the VwCascade's id.
    /// </summary>
    public class VwGroups : TableData, IVwGroupCascade, IWithNameSetter
    {
        public string UserId { get; set; }

        public string Name { get; set; }

        public string ButtonColor { get; set; }

        public string GroupId { get; set; }

        public int Number { get; set; }

        public bool Enabled { get; set; }

        public int Mode { get; set; }
    }
}
