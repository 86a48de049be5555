/*
 * Holds the reported power state of one display connector. The toolkit generates an observable
 * property for each marked field, and the constructor writes the fields directly, so construction
 * raises no change events.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolbeZo.Devices.Displays
{
    partial class DisplayStatus : ObservableObject, IDisplayStatus
    {
        
        [ObservableProperty]
        private string connectorId;
        [ObservableProperty]
        private int connectorNumber;
        [ObservableProperty]
        private bool state;

        public DisplayStatus(string connectorId, int number, bool status)
        {
            this.connectorId = connectorId;
            connectorNumber = number;
            state = status;
        }
    }
}
