/*
 * Named preset tied to a group id, shaped like the group Preset but keyed by an id passed in,
 * since the second constructor sets Id itself. GroupId is read and written as "CascadeId"; Name
 * has no attribute, so with default settings it keeps its property name. Equality and hash use Id,
 * UserId, GroupId, Name and ShortcutId, while Returns and For are left out of both and of JSON.
 * The two pair classes add nothing to PresetPair.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.Data.VideoWall
{
    public class VwRoutingPreset : TableData, IEquatable<VwRoutingPreset>, IGenericVwPresetData, IWithNameSetter, IWithGroupIdSetter
    {
        /// <summary>
        /// The default form sets both GroupId and Id to "".
        /// </summary>
        public VwRoutingPreset() : this(string.Empty, string.Empty)
        {
        }
        public int ShortcutId { get; set; } = -1;


        public VwRoutingPreset(string groupId, string presetId)
        {
            Id = presetId;
            GroupId = groupId;
        }

        public string? UserId { get; set; }

        [Newtonsoft.Json.JsonProperty("CascadeId")]
        public string? GroupId { get; set; }
        public string? Name { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public List<IDestination> Returns { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public List<IDestination> For { get; set; }

        public bool Equals(VwRoutingPreset? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            return Id == other.Id
                && UserId == other.UserId
                && GroupId == other.GroupId
                && Name == other.Name
                && ShortcutId == other.ShortcutId
                ;
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The types must match exactly, so a subclass instance never equals a VwRoutingPreset.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((VwRoutingPreset)obj);
        }

        public override int GetHashCode() => HashCode.Combine(Id, UserId, GroupId, Name, ShortcutId);
    }

    public class VwConnectorPresetPair : PresetPair
    {
        public VwConnectorPresetPair() : base()
        {
        }
    }

    public class VwGroupPresetPair : PresetPair
    {
        public VwGroupPresetPair() : base()
        {
        }
    }
}
