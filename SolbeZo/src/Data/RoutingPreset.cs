/*
 * Routing preset record owned by a user and tied to a group id, which is serialized as
 * MatrixMixerId, with a name, enable flag and shortcut id.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Newtonsoft.Json;

namespace SolbeZo.Data;

public class RoutingPreset : TableData, IMatrixPresetData, IWithNameSetter, IWithGroupIdSetter
{
    /// <summary>
    /// The parameterless form leaves GroupId as an empty string.
    /// </summary>
    public RoutingPreset() : this(string.Empty) { }
    
    /// <summary>
    /// Defaults to -1; without a JsonProperty attribute, Newtonsoft uses the property name.
    /// </summary>
    public int ShortcutId { get; set; } = -1;
    
    public RoutingPreset(string groupId)
    {
        GroupId = groupId;
    }
    
    [ JsonProperty( PropertyName = "UserId" ) ] 
    public string UserId { get; set; }
    
    [ JsonProperty( PropertyName = "Name" ) ] 
    public string Name { get; set; }
    
    [ JsonProperty( PropertyName = "Enabled" ) ] 
    public bool Enabled { get; set; }
    
    [ JsonProperty( PropertyName = "MatrixMixerId" ) ] 
    public string GroupId { get; set; }
}
