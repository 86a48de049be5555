/*
 * Base record types for synced devices. The non-generic base adds a name, owning user,
 * authorization flag and serial number to table data. The generic subclass adds a model enum,
 * serialized as Model.
 */
using SolbeZo.Abstractions;
using Newtonsoft.Json;

namespace SolbeZo.Data;

public abstract class AlbetixDevice<T> : AlbetixDevice, IAlbetixDevice<T> where T : Enum
{
    [ JsonProperty( PropertyName = "Model" ) ] 
    public T DeviceModel { get; set; }
}

public abstract class AlbetixDevice : TableData, IAlbetixDevice
{
    public string Name { get; set; }

    public string UserId { get; set; }

    public bool Authorized { get; set; }

    public string SerialNumber { get; set; }
}
