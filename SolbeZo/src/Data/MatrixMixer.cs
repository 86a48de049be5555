/*
 * Matrix mixer device record that adds network address, port, input and output counts and
 * credentials to the device base, with value equality over every field.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Newtonsoft.Json;

namespace SolbeZo.Data;

public class MatrixMixer : AlbetixDevice<eDeviceModels>, IMatrixMixer, IEquatable<MatrixMixer>
{
    /// <summary>
    /// Chains to the full constructor with placeholder values: port 0 and counts of -1 are stored
    /// as given, and no Id is assigned.
    /// </summary>
    public MatrixMixer() : this( eDeviceModels.Unknown, "Unknown", "", "", 0, -1, -1, "", "" ) { }
    
    /// <summary>
    /// Builds from a device type attribute with an empty serial number. It is the only constructor
    /// that assigns a fresh Guid string as Id.
    /// </summary>
    public MatrixMixer( eDeviceModels deviceModel, DeviceTypeAttribute deviceParam ) : this( deviceModel, deviceParam.Name, "", deviceParam.Host, deviceParam.Port, deviceParam.InputCount, deviceParam.OutputCount, deviceParam.Username, deviceParam.Password )
    {
        this.Id = Guid.NewGuid().ToString();
    }
   
    public MatrixMixer(eDeviceModels deviceModel = eDeviceModels.Unknown, string name="Unknown", string sn="", string hostname="", ushort port=0, int inputCount=-1, int outputCount=-1, string username="", string password="")
    {
        DeviceModel = deviceModel;
        Name = name;
        SerialNumber = sn;
        // Hostname is serialized under the name Address.
        Hostname = hostname;
        Port = port;
        InputCount = inputCount;
        OutputCount = outputCount;
        Username = username;
        Password = password;
        
    }
    
    [ JsonProperty( PropertyName = "Name" ) ] 
    public string Name { get; set; }

    [ JsonProperty( PropertyName = "Address" ) ] 
    public string Hostname { get; set; }

    [ JsonProperty( PropertyName = "Port" ) ] 
    public ushort Port { get; set; }
    
    [ JsonProperty( PropertyName = "InputCount" ) ]
    public int InputCount { get; set; }

    [ JsonProperty( PropertyName = "OutputCount" ) ]
    public int OutputCount { get; set; }
    
    [ JsonProperty( PropertyName = "Username" ) ]
    public string Username { get; set; }
    
    [ JsonProperty( PropertyName = "Password" ) ]
    public string Password { get; set; }

    public bool Equals( MatrixMixer? other )
    {
        if( other is null )
            return false;

        if( ReferenceEquals( this, other ) )
            return true;


        // Compares every stored field, including Password, so a matching Id alone does not make
        // two mixers equal.
        return Id == other.Id &&
               UserId == other.UserId &&
               DeviceModel == other.DeviceModel &&
               Authorized == other.Authorized &&
               SerialNumber == other.SerialNumber &&
               Name == other.Name &&
               Hostname == other.Hostname &&
               Port == other.Port &&
               InputCount == other.InputCount &&
               OutputCount == other.OutputCount &&
               Username == other.Username &&
               Password == other.Password;
    }

    public override bool Equals(object? obj)
    {
        if ( obj is null )
            return false;
        
        if ( ReferenceEquals( this, obj ) )
            return true;
        
        if ( obj.GetType() != this.GetType() )
            return false;
        
        return Equals((MatrixMixer)obj);
    }
    
    /// <summary>
    /// HashCode.Combine takes at most eight values, so five fields are combined first and that
    /// result joins the remaining seven. The bool and enum are hashed through ToString, which still
    /// gives equal hashes for equal values.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine( HashCode.Combine( Id, UserId, Authorized.ToString(), SerialNumber, DeviceModel.ToString() ), Name, Hostname, Port, InputCount, OutputCount, Username, Password );
}
