/*
 * Declares a videowall group with a name, button color, wall-mode flag, current source and
 * per-destination parameters; Route sends one source to the group and reports a bool.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal interface IVideoWallDeviceGroup<P,S> : INotifyPropertyChanged, IWithId, IWithOnline 
        where P : IVideoWallDestinationParameters
        where S : IConnector
    {
        public string Name { get; }
        public string ButtonColor { get; }
        public bool InVideowallMode { get; set; }

        public S RoutingState { get; set; }
        public List<P> Parameters { get; }

        Task<bool> Route(S source);
    }
}
