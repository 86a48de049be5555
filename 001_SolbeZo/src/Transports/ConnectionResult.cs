using SolbeZo.Shared;

namespace SolbeZo.Transports;
using Newtonsoft.Json.Linq;
using SolbeZo.Devices.VideoWall;
using Microsoft.Datasync.Client.Offline;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using System.Dynamic;
using System.Runtime.ConstrainedExecution;
using SolbeZo.Transports;
using SolbeZo.Services;
using SolbeZo.Devices;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json;
using SolbeZo.Abstractions;

/// <summary>
/// Outcome of a connection attempt; Unknown is the default value.
/// </summary>
public enum ConnectionResult
{
    Unknown,
    Offline,
    LoginFailed,
    Online,
    /// <summary>
    /// The attempt was cancelled before it finished.
    /// </summary>
    Canceled,
    Success = Online
}
