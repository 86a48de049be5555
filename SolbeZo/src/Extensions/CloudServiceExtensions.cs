/*
 * Gives each cloud table the program reads a named accessor on IConfigProvider, each a single
 * forward to cp.GetTable<T>() for one row type. The regions split them into page-oriented tables
 * (matrix mixers, AST configuration, displays) and room-oriented video wall routing tables.
 * Nothing is stored here, so whatever a returned table caches, shares or syncs is decided by
 * GetTable alone.
 */
namespace SolbeZo.Extensions;

using SolbeZo.Data;
using SolbeZo.Data.AST;
using SolbeZo.Data.VideoWall;
using SolbeZo.Abstractions;

/// <summary>
/// Properties to assist with getting <see cref="ICloudTable{T}"/> items out of an <see cref="IConfigProvider"/>.
/// </summary>
internal static class CloudServiceExtensions
{
    #region Page-Oriented CloudTables

    #region MatrixMixers
    /// <summary>
    /// The matrix mixer accessors cover the mixers, their connectors, their routing presets and the
    /// input/output pairs inside those presets, and every call invokes GetTable again.
    /// </summary>
    public static ICloudTable<MatrixMixer> MatrixMixers(this IConfigProvider cp)
        => cp.GetTable<MatrixMixer>();
    /// <summary>
    /// The namespace-qualified type argument pins this accessor to SolbeZo.Data.Connector.
    /// </summary>
    public static ICloudTable<SolbeZo.Data.Connector> MatrixMixerConnectors(this IConfigProvider cp)
        => cp.GetTable<SolbeZo.Data.Connector>();
    public static ICloudTable<RoutingPreset> MatrixMixersPresets(this IConfigProvider cp)
        => cp.GetTable<RoutingPreset>();
    public static ICloudTable<InputOutputPair> MatrixMixersPresetInputOutputPairs(this IConfigProvider cp)
        => cp.GetTable<InputOutputPair>();
    #endregion

    #region AST Configuration
    /// <summary>
    /// Despite the singular name, this returns the whole Group table, like every other accessor
    /// here.
    /// </summary>
    public static ICloudTable<Group> AstGroup(this IConfigProvider cp)
        => cp.GetTable<Group>();
    public static ICloudTable<Node> AstNodes(this IConfigProvider cp)
        => cp.GetTable<Node>();
    public static ICloudTable<NodeVideowallParameters> AstNodeVideowallParams(this IConfigProvider cp)
        => cp.GetTable<NodeVideowallParameters>();
    public static ICloudTable<Preset> AstPresets(this IConfigProvider cp)
        => cp.GetTable<Preset>();
    public static ICloudTable<NodePresetPair> AstPresetPairs(this IConfigProvider cp)
        => cp.GetTable<NodePresetPair>();
    public static ICloudTable<Videowall> AstVideowalls(this IConfigProvider cp)
        => cp.GetTable<Videowall>();
    #endregion

    #region Displays
    public static ICloudTable<Display> Displays(this IConfigProvider cp)
        => cp.GetTable<Display>();
    #endregion
    #endregion

    #region Room-Oriented
    #region New Video Wall Routing

    public static ICloudTable<VwRoutingPreset> VwRoutingPresets(this IConfigProvider cp)
        => cp.GetTable<VwRoutingPreset>();
    public static ICloudTable<VwConnector> VwConnectors(this IConfigProvider cp)
        => cp.GetTable<VwConnector>();
    public static ICloudTable<VwCascade> VwCascades(this IConfigProvider cp)
        => cp.GetTable<VwCascade>();
    public static ICloudTable<VwDevice> VwDevices(this IConfigProvider cp)
        => cp.GetTable<VwDevice>();
    /// <summary>
    /// The method shares its name with its row type, and in the type-argument position C# resolves
    /// VwGroups to the type, not the method.
    /// </summary>
    public static ICloudTable<VwGroups> VwGroups(this IConfigProvider cp)
        => cp.GetTable<VwGroups>();
    public static ICloudTable<VwParameters> VwParams(this IConfigProvider cp)
        => cp.GetTable<VwParameters>();
    public static ICloudTable<VwGroupPresetPair> VwGroupPresetPairs(this IConfigProvider cp)
        => cp.GetTable<VwGroupPresetPair>();
    public static ICloudTable<VwConnectorPresetPair> VwConnectorPresetPairs(this IConfigProvider cp)
        => cp.GetTable<VwConnectorPresetPair>();
    #endregion
    #endregion
}
