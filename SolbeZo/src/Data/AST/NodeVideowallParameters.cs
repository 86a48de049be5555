/*
 * Placement of one destination node within a video wall. It records which wall and group, which
 * node (DestinationId, read and written as "NodeId"), a corner rectangle, a position, offsets,
 * rotation and the display size. Corners and position default to -1, offsets to 0, and the display
 * to 1920 by 1080. Equality and hash cover the same seventeen fields.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.Data.AST
{
    public class NodeVideowallParameters : TableData, IVideoWallDestinationParametersAst, IEquatable<NodeVideowallParameters>
    {
        public eVideowallType Type { get; set; }
        public eVideowallRotationModes Rotation { get; set; }
        public string VideowallId { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("NodeId")]
        public string DestinationId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string GroupId { get; set; } = "";
        public int TopLeftX { get; set; } = -1;
        public int TopLeftY { get; set; } = -1;
        public int BottomRightX { get; set; } = -1;
        public int BottomRightY { get; set; } = -1;
        public int PositionX { get; set; } = -1;
        public int PositionY { get; set; } = -1;
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }

        public int DisplayHeight { get; set; } = 1080;
        public int DisplayWidth { get; set; } = 1920;
        /// <summary>
        /// Property initializers run before this body, which then overwrites every property except
        /// UserId, so UserId stays "". Width comes before height in the arguments, the reverse of
        /// the property order.
        /// </summary>
        public NodeVideowallParameters(string groupId, string videowallId
            , string nodeId, eVideowallType type, eVideowallRotationModes rotation
            , int topLeftX, int topLeftY
            , int bottomRightX, int bottomRightY, int positionX = -1, int positionY = -1, int offsetX = 0, int offsetY = 0
            , int displayWidth = 1920, int displayHeight = 1080)
        {
            Type = type;
            GroupId = groupId;
            VideowallId = videowallId;
            DestinationId = nodeId;
            TopLeftX = topLeftX;
            TopLeftY = topLeftY;
            BottomRightX = bottomRightX;
            BottomRightY = bottomRightY;
            PositionX = positionX;
            PositionY = positionY;
            Rotation = rotation;
            OffsetX = offsetX;
            OffsetY = offsetY;
            DisplayHeight = displayHeight;
            DisplayWidth = displayWidth;
        }

        /// <summary>
        /// Sets only group, wall and position; e.g. ("g", "w", 2, 1) gives PositionX 2 and
        /// PositionY 1, while DestinationId stays "", all corners stay -1 and the display stays
        /// 1920 by 1080.
        /// </summary>
        public NodeVideowallParameters(string gid, string vwid, int posX, int posY)
        {
            GroupId = gid;
            VideowallId = vwid;
            PositionX = posX;
            PositionY = posY;
        }

        /// <summary>
        /// Leaves every property at its initializer: ids empty, coordinates -1, offsets 0, display
        /// 1920 by 1080.
        /// </summary>
        public NodeVideowallParameters() : base()
        {
        }

        /// <summary>
        /// Ties this cell to its stored wall and the wall's group.
        /// </summary>
        public void SetVwParamsId(string videowallId, string groupId)
        {
            // Arguments come wall first and group second, the reverse of both constructors, which
            // take the group first.
            VideowallId = videowallId;
            GroupId = groupId;
        }

        public bool Equals(NodeVideowallParameters? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Identity is Id plus every coordinate and setting, so moving a cell by one offset
            // unit makes it a different value.
            return Id == other.Id
                && UserId == other.UserId
                && GroupId == other.GroupId
                && Type == other.Type
                && Rotation == other.Rotation
                && VideowallId == other.VideowallId
                && DestinationId == other.DestinationId
                && TopLeftX == other.TopLeftX
                && TopLeftY == other.TopLeftY
                && BottomRightX == other.BottomRightX
                && BottomRightY == other.BottomRightY
                && PositionX == other.PositionX
                && OffsetX == other.OffsetX
                && PositionY == other.PositionY
                && OffsetY == other.OffsetY
                && DisplayHeight == other.DisplayHeight
                && DisplayWidth == other.DisplayWidth
                ;
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((NodeVideowallParameters)obj);
        }

        public override int GetHashCode()
        {
            // Adds the same seventeen fields as Equals, in the same order, so equal cells hash
            // equally; extend both together.
            var hash = new HashCode();
            hash.Add(Id);
            hash.Add(UserId);
            hash.Add(GroupId);
            hash.Add(Type);
            hash.Add(Rotation);
            hash.Add(VideowallId);
            hash.Add(DestinationId);
            hash.Add(TopLeftX);
            hash.Add(TopLeftY);
            hash.Add(BottomRightX);
            hash.Add(BottomRightY);
            hash.Add(PositionX);
            hash.Add(OffsetX);
            hash.Add(PositionY);
            hash.Add(OffsetY);
            hash.Add(DisplayHeight);
            hash.Add(DisplayWidth);
            return hash.ToHashCode();
        }
    }
}
