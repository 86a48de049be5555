/*
 * Named preset belonging to a group, with a shortcut id of -1 unless set, plus Returns and For
 * destination lists that are kept out of JSON. Equality and hash use only Id, UserId, GroupId,
 * Name and ShortcutId, so the lists never affect them. The two pair classes add nothing to
 * PresetPair.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.Data.AST
{

    public class Preset : TableData, IGenericVwPresetData, IWithNameSetter, IWithGroupIdSetter, IEquatable<Preset>
    {
        public Preset() : this(string.Empty)
        {
        }

        public int ShortcutId { get; set; } = -1;

        public Preset(string GroupId)
        {
            // this. is needed because the parameter has the property's name; without it the
            // parameter would be assigned to itself and GroupId would stay null.
            this.GroupId = GroupId;
        }

        public string? UserId { get; set; }
        [Newtonsoft.Json.JsonProperty("GroupId")]
        public string? GroupId { get; set; }
        [Newtonsoft.Json.JsonProperty("Name")]
        public string? Name { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public List<IDestination> Returns { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public List<IDestination> For { get; set; }

        public bool Equals(Preset? other)
        {
            if (ReferenceEquals(null, other))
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
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The types must match exactly, so a subclass instance never equals a Preset.
            if (obj.GetType() != GetType())
                return false;
            return Equals((Preset)obj);
        }

        public override int GetHashCode() => HashCode.Combine(Id, UserId, GroupId, Name, ShortcutId);
    }

    public class NodePresetPair : PresetPair
    {
        public NodePresetPair() : base()
        {
        }
    }

    public class VideowallPresetPair : PresetPair
    {
        public VideowallPresetPair() : base()
        {
        }
    }
}
