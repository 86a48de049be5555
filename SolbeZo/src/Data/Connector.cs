/*
 * Synced connector record with a name, type, number, enable flag, owning user and group id, which
 * is serialized as MatrixMixerId. Its button color is stored as four channel fields and exposed as
 * a hex string. Equality and hashing cover the same fields.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Newtonsoft.Json;

namespace SolbeZo.Data;

public class Connector : TableData, IConnector, IWithEnable, IWithNameSetter, IWithEnableSetter, IEquatable<Connector>
{
    // 0-1 value to use in a color object //
    [JsonProperty( PropertyName = "buttonColorR" )]
    public double  buttonColorR;
    [JsonProperty( PropertyName = "buttonColorG" )]
    public double buttonColorG;
    [JsonProperty( PropertyName = "buttonColorB" )]
    public double buttonColorB;
    [JsonProperty( PropertyName = "buttonColorA" )]
    public double buttonColorA;

    [JsonProperty( PropertyName = "UserId" )]
    public string UserId { get; set; }
    
    [JsonProperty( PropertyName = "Name" )]
    public string Name { get; set; }

    [JsonProperty( PropertyName = "Type" )]
    public eNodeType Type { get; set; }

    [JsonProperty( PropertyName = "Number" )]
    public int Number { get; set; }
    
    [JsonProperty( PropertyName = "Enabled" )]
    public bool Enabled { get; set; }

    /// <summary>
    /// This attribute belongs to System.Text.Json, so it affects only that serializer.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ButtonColor
    {
        get
        {
            // All four channels at -1 mean no color is set, which yields the default color. If
            // even one channel differs, all four values are converted to hex.
            if ( buttonColorA == -1 && buttonColorB == -1 && buttonColorG == -1 && buttonColorR == -1 )
                return Constants.ColorsBase.Default;
            else
                return Extensions.ColorExtensions.GetColorHex( buttonColorR, buttonColorG, buttonColorB, buttonColorA );
        }
        set
        {
            // Get the color values from the hex string //
            var (r, g, b, a) = Extensions.ColorExtensions.FromHex(value);
            // Set the class vars //
            buttonColorR = r;
            buttonColorG = g;
            buttonColorB = b;
            buttonColorA = a;
        }
    }

    [JsonProperty( PropertyName = "MatrixMixerId" )]
    public string GroupId { get; set; }
    
    /// <summary>
    /// Value equality field by field, including Id; double.Equals treats two NaN channels as equal.
    /// </summary>
    public bool Equals(Connector? other)
    {
        if (other is null)
            return false;

        if ( ReferenceEquals( this, other ) )
            return true;
        
        return Id == other.Id && GroupId == other.GroupId && UserId == other.UserId && 
               buttonColorR.Equals( other.buttonColorR ) &&
               buttonColorG.Equals( other.buttonColorG ) &&
               buttonColorB.Equals( other.buttonColorB ) &&
               buttonColorA.Equals( other.buttonColorA ) &&
               UserId == other.UserId &&
               Name == other.Name &&
               Type == other.Type &&
               Number == other.Number &&
               Enabled == other.Enabled;
    }

    public override bool Equals(object? obj)
    {
        if ( obj is null )
            return false;
        
        if ( ReferenceEquals( this, obj ) )
            return true;
        
        // Requires the exact runtime type, so a derived instance never equals a plain Connector.
        if ( obj.GetType() != GetType() )
            return false;
        
        return Equals( (Connector)obj );
    }

    public override int GetHashCode()
    {
        // Hashes the same fields that Equals compares, so equal connectors get equal hashes.
        var hash = new HashCode();
        hash.Add( Id );
        hash.Add( buttonColorR );
        hash.Add( buttonColorG );
        hash.Add( buttonColorB );
        hash.Add( buttonColorA );
        hash.Add( UserId );
        hash.Add( Name );
        hash.Add( (int)Type );
        hash.Add( Number );
        hash.Add( Enabled );
        hash.Add( GroupId );
        return hash.ToHashCode();
    }
}
