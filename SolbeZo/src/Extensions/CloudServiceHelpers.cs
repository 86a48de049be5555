namespace SolbeZo.Extensions;

using SolbeZo.Data;
using SolbeZo.Data.AST;
using SolbeZo.Data.VideoWall;
using SolbeZo.Services;
using CommunityToolkit.Diagnostics;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.SQLiteStore;
using System.Collections.Immutable;

/// <summary>
/// Helper elements for building <see cref="AbstractOfflineStore"/> objects from scratch.<br />
/// Ostensibly these styles of <see cref="AbstractOfflineStore"/> methods should never have to be anywhere other than
/// right here in this one, single place. Be that as it may, they are handled here rather than the
/// <see cref="CloudServiceExtensions"/> class because it makes more sense to have the <see cref="UriBuilder"/> related
/// settings in a <c>... Helper</c> class over an <c>... Extensions</c> class.
/// </summary>
internal static class CloudServiceHelpers {
    /// <summary>
    /// Builds the file URI of the local SQLite database for the given user.
    /// </summary>
    public static string GetConnectionString(
            IPlatformHelper platformHelper,
            string userId,
            string dbVersion = "X",
            string query = "?mode=rwc")
        => new UriBuilder($"file://{platformHelper.DirPwd}{Path.DirectorySeparatorChar}avstore-{dbVersion}-{userId}.db") {
                Query = query,
            }.Uri.ToString();

    /// <summary>
    /// Defines all of the tables used by the program on the given <see cref="AbstractOfflineStore"/> object.
    /// </summary>
    public static TStore DefineTables<TStore>(this TStore offlineStore)
        where TStore : AbstractOfflineStore {
        // A null store fails here, before any table is defined.
        Guard.IsNotNull(offlineStore);

        // Every row type read through a table accessor needs a definition here, or offline reads
        // and syncs for that type cannot use the local store.
        offlineStore.DefineTable<MatrixMixer>();
        offlineStore.DefineTable<SolbeZo.Data.Connector>();
        offlineStore.DefineTable<RoutingPreset>();
        offlineStore.DefineTable<InputOutputPair>();
        offlineStore.DefineTable<Group>();
        offlineStore.DefineTable<Node>();
        offlineStore.DefineTable<Videowall>();
        offlineStore.DefineTable<Preset>();
        offlineStore.DefineTable<NodePresetPair>();
        offlineStore.DefineTable<NodeVideowallParameters>();
        offlineStore.DefineTable<VideowallPresetPair>();
        offlineStore.DefineTable<Display>();
        offlineStore.DefineTable<VwCascade>();
        offlineStore.DefineTable<VwConnector>();
        offlineStore.DefineTable<VwGroups>();
        offlineStore.DefineTable<VwDevice>();
        offlineStore.DefineTable<VwRoutingPreset>();
        offlineStore.DefineTable<VwConnectorPresetPair>();
        offlineStore.DefineTable<VwGroupPresetPair>();
        offlineStore.DefineTable<VwParameters>();

        // Returning the store lets the call be chained while building it.
        return offlineStore;
    }
}
