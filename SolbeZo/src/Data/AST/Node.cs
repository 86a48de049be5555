/*
 * Connection record for one node in a group, serialized with Newtonsoft.Json: host, port,
 * credentials, display name, button color and order. Type is written as "NodeType" and Number as
 * "Order". Enabled, Authorized and DeviceModel are left out of JSON but still count in equality
 * and hash, so a node read back from JSON may not equal the live one.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Newtonsoft.Json;

namespace SolbeZo.Data.AST
{
    public class Node : TableData, INodeData, IEquatable<Node>
    {
        [Newtonsoft.Json.JsonProperty("UserId")]
        public string? UserId { get; set; }

        [Newtonsoft.Json.JsonProperty("NodeType")]
        public eNodeType Type { get; set; }
        [Newtonsoft.Json.JsonProperty("GroupId")]
        public string? GroupId { get; set; }

        [Newtonsoft.Json.JsonProperty("Name")]
        public string? Name { get; set; }
        [Newtonsoft.Json.JsonProperty("Order")]
        public int Number { get; set; }
        [Newtonsoft.Json.JsonProperty("ButtonColor")]
        public string? ButtonColor { get; set; }
        [Newtonsoft.Json.JsonProperty("Hostname")]
        public string? Hostname { get; set; }
        /// <summary>
        /// Port is a ushort, so its values run from 0 to 65535, and it defaults to 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Port")]
        public ushort Port { get; set; }
        [Newtonsoft.Json.JsonProperty("Username")]
        public string? Username { get; set; }
        [Newtonsoft.Json.JsonProperty("Password")]
        public string? Password { get; set; }

        /// <summary>
        /// Defaults are empty strings, port 0 and button color "#2080BF"; neither constructor sets
        /// UserId or Type.
        /// </summary>
        public Node() : this(string.Empty, string.Empty, 0, string.Empty, string.Empty, string.Empty, "#2080BF")
        {

        }

        public Node(string groupId, string hostanme, ushort port, string username, string password, string name, string buttonColor)
        {
            GroupId = groupId;
            Hostname = hostanme;
            Port = port;
            Username = username;
            Password = password;
            Name = name;
            ButtonColor = buttonColor;
        }


        [Newtonsoft.Json.JsonIgnore]
        public bool Enabled { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool Authorized { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public eDeviceModels DeviceModel { get; set; }


        public bool Equals(Node? other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Compares all fourteen properties, the password included, so changing only the
            // password makes two nodes unequal.
            return Id == other.Id
                && UserId == other.UserId
                && GroupId == other.GroupId
                && Type == other.Type
                && Name == other.Name
                && Number == other.Number
                && ButtonColor == other.ButtonColor
                && Hostname == other.Hostname
                && Port == other.Port
                && Username == other.Username
                && Password == other.Password
                && Enabled == other.Enabled
                && Authorized == other.Authorized
                && DeviceModel == other.DeviceModel
                ;
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The types must match exactly, so a subclass instance never equals a Node.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Node)obj);
        }

        public override int GetHashCode()
        {
            // HashCode.Add takes the same fourteen properties as Equals, in the same order; both
            // lists must change together so that equal nodes hash equally.
            var hash = new HashCode();
            hash.Add(Id);
            hash.Add(UserId);
            hash.Add(GroupId);
            hash.Add(Type);
            hash.Add(Name);
            hash.Add(Number);
            hash.Add(ButtonColor);
            hash.Add(Hostname);
            hash.Add(Port);
            hash.Add(Username);
            hash.Add(Password);
            hash.Add(Enabled);
            hash.Add(Authorized);
            hash.Add(DeviceModel);
            return hash.ToHashCode();
        }
    }
}
