/*
 * Local PIN lock: enable, change, disable and validate each report success as a bool. It raises
 * property changes and a timer-expiry event.
 */
using System.ComponentModel;

namespace SolbeZo.Services;

public delegate void TimerExpired();

public interface ILocalAuth : INotifyPropertyChanged
{
    short MinPinLength { get; }
    bool Enabled {get;}
    bool Disable(string currentPin);
    bool Enable(string newPin);
    bool Change(string currentPin, string newPin);
    bool Validate(string pin);
    event TimerExpired TimerExpired;
}
