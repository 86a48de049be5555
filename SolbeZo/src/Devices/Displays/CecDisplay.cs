/*
 * Presents one display reached through a CEC-capable device link as a generic display with an
 * observable on/off State. The constructor picks the link's status entry for this receiver and
 * copies its State. Every later State change on that entry is copied again through
 * UpdateViewModel. SetPower sends a CEC command and sets State to the requested value without
 * waiting for the status to report it.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Devices.Displays
{
    [SupportedDisplays(eDisplayModel.CecDisplay)]
    class CecDisplay : ObservableObject, IGenericDisplay
    {
        
        public string Id { get; }
        public string GroupId { get; }
        public string ReceiverId { get; }
        public eDisplayModel Model => eDisplayModel.CecDisplay;
        
        private readonly IWithCec deviceLink;
        private readonly IDisplayStatus displayStatus;
        /// <summary>
        /// The link must expose a display status whose ConnectorId equals receiverId, otherwise
        /// First throws.
        /// </summary>
        public CecDisplay(string id, string groupId, string receiverId, IWithCec deviceLink)
        {
            // Null deviceLink, groupId or receiverId throw; id is not checked and may be null.
            this.deviceLink = deviceLink ?? ThrowHelper.ThrowArgumentException<IWithCec>(nameof(deviceLink)); ;

            GroupId = groupId ?? ThrowHelper.ThrowArgumentException<string>(nameof(groupId));
            ReceiverId = receiverId ?? ThrowHelper.ThrowArgumentException<string>(nameof(receiverId));
            Id = id;

            // The entry is looked up once here and kept, so entries the link adds later are not
            // picked up.
            displayStatus = deviceLink.DisplayPowerState.First(x => x.ConnectorId == receiverId);

            displayStatus.PropertyChanged += DisplayStatus_PropertyChanged;

            // Brings State in line with the current status before any change event arrives.
            UpdateViewModel();


        }

        private void DisplayStatus_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes to any other property of the status are ignored.
            if(e.PropertyName == nameof(IDisplayStatus.State))
            {
                UpdateViewModel();
            }
        }

        private void UpdateViewModel()
        {
            State = displayStatus.State;
        }

        private bool state;

        public bool State
        {
            get
            {
                return state;
            }

            private set
            {
                // SetProperty raises PropertyChanged only when the value differs, so repeated
                // equal updates send no notification.
                SetProperty(ref state, value);
                
            }
        }

        public async Task<bool> SetPower(bool state, CancellationToken cts)
        {

           // The CEC command carries the requested state; toggling is the caller's (it asks for
           // !State).
           await deviceLink.SetCecPowerState(ReceiverId, state);

            // State here reflects only what was asked for; a later status change event overwrites
            // it.
            State = state;
            return state;
         }
    }
}
