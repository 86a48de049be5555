/*
 * Database mode stored as a short; three names alias Unknown and Offline.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Shared;

public enum eDbMode : short
{
    Unknown = 0,
    Offline = 1,
    Online = 2,
    Unloaded = Unknown,
    Unsynced = Offline,
    LocalOnly = Offline
}
