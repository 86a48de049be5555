/*
 * Video wall definition serialized with Newtonsoft.Json: name, order, button color, type,
 * rotation, owner and group, a HorCount by VertCount grid (1 by 1 unless set), and DisplayWidth
 * and DisplayHeight (0 unless set). Enabled stays out of JSON but counts in equality and hash.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Newtonsoft.Json;

namespace SolbeZo.Data.AST
{
    public class Videowall : TableData, IVwGroupOverIp, IWithNameSetter, IEquatable<Videowall>
    {

        [Newtonsoft.Json.JsonProperty("Name")]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The attribute still applies to Number across the blank line, so Number is read and
        /// written as "Order".
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Order")]

        public int Number { get; set; }
        [Newtonsoft.Json.JsonProperty("ButtonColor")]
        public string ButtonColor { get; set; } = string.Empty;
        [Newtonsoft.Json.JsonProperty("Type")]
        public eVideowallType Type { get; set; }
        [Newtonsoft.Json.JsonProperty("Rotation")]
        public eVideowallRotationModes Rotation { get; set; }
        [Newtonsoft.Json.JsonProperty("UserId")]
        public string UserId { get; set; } = string.Empty;
        [Newtonsoft.Json.JsonProperty("GroupId")]
        public string GroupId { get; set; } = string.Empty;
        [Newtonsoft.Json.JsonProperty("HorCount")]
        public int HorCount { get; set; } = 1;
        [Newtonsoft.Json.JsonProperty("VertCount")]
        public int VertCount { get; set; } = 1;
        [Newtonsoft.Json.JsonProperty("DisplayWidth")]
        public int DisplayWidth { get; set; }

        [Newtonsoft.Json.JsonProperty("DisplayHeight")]
        public int DisplayHeight { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool Enabled { get; set; }

        public bool Equals(Videowall? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Compares every property, Enabled included, so toggling Enabled alone makes two walls
            // unequal.
            return Id == other.Id
                && UserId == other.UserId
                && Name == other.Name
                && Number == other.Number
                && ButtonColor == other.ButtonColor
                && Type == other.Type
                && Rotation == other.Rotation
                && UserId == other.UserId
                && GroupId == other.GroupId
                && HorCount == other.HorCount
                && VertCount == other.VertCount
                && DisplayWidth == other.DisplayWidth
                && DisplayHeight == other.DisplayHeight
                && Enabled == other.Enabled
                ;
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The types must match exactly, so a subclass instance never equals a Videowall.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Videowall)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap on overflow instead of throwing in a checked
            // build.
            unchecked
            {
                // Each step multiplies the running value by 397 and XORs in the next field, so
                // order matters: with an Id hash of 1 and a UserId hash of 2, the first step gives
                // 1*397 ^ 2 = 399.
                var hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ UserId.GetHashCode();
                hashCode = (hashCode * 397) ^ Name.GetHashCode();
                // Ints, and enums cast to int, are XORed in directly as their own values.
                hashCode = (hashCode * 397) ^ Number;
                hashCode = (hashCode * 397) ^ ButtonColor.GetHashCode();
                hashCode = (hashCode * 397) ^ (int)Type;
                hashCode = (hashCode * 397) ^ (int)Rotation;
                hashCode = (hashCode * 397) ^ UserId.GetHashCode();
                hashCode = (hashCode * 397) ^ GroupId.GetHashCode();
                hashCode = (hashCode * 397) ^ HorCount;
                hashCode = (hashCode * 397) ^ VertCount;
                hashCode = (hashCode * 397) ^ DisplayWidth;
                hashCode = (hashCode * 397) ^ DisplayHeight;
                // A bool hashes to 1 for true and 0 for false.
                hashCode = (hashCode * 397) ^ Enabled.GetHashCode();
                return hashCode;
            }
        }
    }
}
