/*
 * Declares preset entries that pair a source with a destination, either by ids or by input and
 * output numbers; each entry also carries its own id, an enable flag and the id of its containing
 * preset.
 */
namespace SolbeZo.Abstractions
{
    /// <summary>
    /// Empty marker base shared by both pair forms.
    /// </summary>
    internal interface IPresetPair
    {
    }

    /// <summary>
    /// SourceId is annotated nullable, so an id-based entry may have no source, while DestinationId
    /// is not.
    /// </summary>
    internal interface IPresetPairById : IPresetPair, IWithEnableSetter, IWithEnable, IWithIdSetter, IWithId, IWithPresetIdSetter, IWithPresetId
    {
        /// <summary>
        /// <inheritdoc cref="IRoutingPresetParameters.SourceId"/>
        /// </summary>
        public string? SourceId { get; set; }

        /// <summary>
        /// <inheritdoc cref="IRoutingPresetParameters.DestinationId"/>
        /// </summary>
        public string DestinationId { get; set; }
    }

    /// <summary>
    /// Number-based form, holding input and output numbers instead of connector ids.
    /// </summary>
    internal interface IPresetPairByNumber : IPresetPair, IWithEnableSetter, IWithEnable, IWithIdSetter, IWithId, IWithPresetIdSetter, IWithPresetId
    {
        /// <summary>
        /// <inheritdoc cref="IRoutingPresetParameters.SourceId"/>
        /// </summary>
        public int Input { get; set; }

        /// <summary>
        /// <inheritdoc cref="IRoutingPresetParameters.DestinationId"/>
        /// </summary>
        public int Output { get; set; }
    }
}
