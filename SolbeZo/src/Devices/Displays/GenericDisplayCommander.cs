using System.Threading.Tasks;
using SolbeZo.Shared;

namespace SolbeZo.Devices.Displays;

/// <summary>
/// SetPower returns the raw command bytes; EndOfLine is the terminator sent after them.
/// </summary>
interface IGenericDisplayCommander
{
    byte[] SetPower(bool state);
    byte[] EndOfLine { get; }
}

interface IDisplayStatus : System.ComponentModel.INotifyPropertyChanged
{
    string ConnectorId { get; }
    int ConnectorNumber { get; }
    bool State { get; set; }
}

/// <summary>
/// A device that knows the power of the displays on its outputs. Not the view models'
/// SolbeZo.Abstractions.IWithDisplays, which holds their display commands.
/// </summary>
interface IWithDisplayPowerState
{
    /// <summary>
    /// Holds one power state per display connector; the collection type is meant to report changes
    /// to its items.
    /// </summary>
    TrulyObservableCollection<IDisplayStatus> DisplayPowerState { get; }
}

interface IWithCec : IWithDisplayPowerState
{
    /// <summary>
    /// Returns whether the CEC power command succeeded for the given destination.
    /// </summary>
    Task<bool> SetCecPowerState(string destiantionId, bool newState);
}
