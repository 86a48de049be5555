/*
 * Declares a service with change notification and a parameterless event raised on initialization.
 */
using System.ComponentModel;

namespace SolbeZo.Abstractions
{
    public interface IServiceBase : INotifyPropertyChanged
    {
        public event ServiceInitialized ServiceInitialized;
    }

    public delegate void ServiceInitialized();
}
