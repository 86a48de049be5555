/*
 * Group device record: an AlbetixDevice whose model is fixed to AstGroupDevice, with a Name read
 * and written under "Name". Equality and hash cover the same six fields (Id, UserId, DeviceModel,
 * Authorized, SerialNumber, Name), so a field added to one must be added to the other.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.Data.AST
{
    public class Group : AlbetixDevice<eDeviceModels>, IAlbetixGroupDevice<eDeviceModels, Node>, IEquatable<Group>
    {
        public Group() : base()
        {
            this.DeviceModel = eDeviceModels.AstGroupDevice;
        }
        /// <summary>
        /// Chains to the parameterless constructor first, so DeviceModel is already set.
        /// </summary>
        public Group(string name, string serialNumber) : this()
        {
            this.Name = name;
            this.SerialNumber = serialNumber;
        }


        [Newtonsoft.Json.JsonProperty("Name")]
        public string Name { get; set; } = string.Empty;

        public bool Equals(Group? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            return Id == other.Id
                && UserId == other.UserId
                && DeviceModel == other.DeviceModel
                && Authorized == other.Authorized
                && SerialNumber == other.SerialNumber
                && Name == other.Name
                ;
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The types must match exactly, so an instance of a subclass never equals a Group
            // here.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Group)obj);
        }

        public override int GetHashCode() => HashCode.Combine(Id, UserId, DeviceModel, Authorized, SerialNumber, Name);
    }
}
