using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolbeZo.Services;

/// <summary>
/// The local PIN lock: the PIN is kept as a salted hash in the file the config names, so it lives
/// across restarts. Each accepted PIN starts the lock timer; when it runs out TimerExpired is raised.
/// </summary>
internal sealed class LocalAuth : ObservableObject, ILocalAuth
{
    private readonly LocalAuthConfig _config;
    private Timer _lockTimer;

    public LocalAuth(LocalAuthConfig config) => _config = config;

    public event TimerExpired TimerExpired;

    public short MinPinLength => _config.MinLength;

    public bool Enabled => File.Exists(_config.Path);

    public bool Enable(string newPin)
    {
        if (Enabled || !IsValidPin(newPin))
            return false;
        Store(newPin);
        return true;
    }

    public bool Disable(string currentPin)
    {
        if (!Validate(currentPin))
            return false;
        File.Delete(_config.Path);
        OnPropertyChanged(nameof(Enabled));
        return true;
    }

    public bool Change(string currentPin, string newPin)
    {
        if (!IsValidPin(newPin) || !Validate(currentPin))
            return false;
        Store(newPin);
        return true;
    }

    public bool Validate(string pin)
    {
        if (!Enabled || pin is null || File.ReadAllText(_config.Path) != Hash(pin))
            return false;
        _lockTimer?.Dispose();
        _lockTimer = new Timer(_ => TimerExpired?.Invoke(), null, _config.LockTimerLength, Timeout.Infinite);
        return true;
    }

    private bool IsValidPin(string pin) => pin is not null && pin.Length >= MinPinLength && pin.All(char.IsDigit);

    private void Store(string pin)
    {
        File.WriteAllText(_config.Path, Hash(pin));
        OnPropertyChanged(nameof(Enabled));
    }

    private string Hash(string pin) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_config.Salt + pin)));
}
