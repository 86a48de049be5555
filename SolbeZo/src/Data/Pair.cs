/*
 * Routing pair records. InputOutputPair links a numbered input to a numbered output within a
 * routing preset. The abstract PresetPair links a source id to a destination id.
 */
using SolbeZo.Abstractions;
using Newtonsoft.Json;

namespace SolbeZo.Data;

public class InputOutputPair : TableData, IPresetPairByNumber
{
    public InputOutputPair() { }

    public InputOutputPair(bool Enabled, int Input, int Output, string presetId)
    {
        this.Enabled = Enabled;
        this.Input = Input;
        this.Output = Output;
        this.PresetId = presetId;
    }
    
    [ JsonProperty( PropertyName = "Input" ) ] 
    public int Input { get; set; }
    
    [ JsonProperty( PropertyName = "Output" ) ] 
    public int Output { get; set; }
    
    [ JsonProperty( PropertyName = "Enabled" ) ] 
    public bool Enabled { get; set; }
    
    /// <summary>
    /// Serialized as RoutingPresetId, whereas PresetPair uses PresetId.
    /// </summary>
    [ JsonProperty( PropertyName = "RoutingPresetId" ) ] 
    public string PresetId { get; set; }
}

public abstract class PresetPair : TableData, IPresetPairById 
{ 
    public PresetPair() { }
    
    /// <summary>
    /// Leaves PresetId unset; it must be assigned separately.
    /// </summary>
    public PresetPair(bool Enabled, string SourceId, string DestinationId)
    {
        this.Enabled = Enabled;
        this.SourceId = SourceId;
        this.DestinationId = DestinationId;
    }
   
    [ JsonProperty( PropertyName = "SourceId" ) ] 
    public string SourceId { get; set; }
    
    [ JsonProperty( PropertyName = "DestinationId" ) ] 
    public string DestinationId { get; set; }
    
    [ JsonProperty( PropertyName = "Enabled" ) ] 
    public bool Enabled { get; set; }
    
    [ JsonProperty( PropertyName = "PresetId" ) ] 
    public string PresetId { get; set; }
}
