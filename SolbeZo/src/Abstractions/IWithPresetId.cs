namespace SolbeZo.Abstractions
{
    public interface IWithPresetId
    {
        /// <summary>
        /// The Id of the <see cref="Data.Presets.RoutingPreset"/> containing this entry
        /// </summary>
        public string PresetId { get; }
    }

    public interface IWithPresetIdSetter : IWithPresetId
    {
        /// <summary>
        /// The Id of the <see cref="Data.Presets.RoutingPreset"/> containing this entry
        /// </summary>
        public new string PresetId { get; set; }
    }
}
