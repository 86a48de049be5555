/*
 * Collects a PIN digit by digit, masks it on screen, and checks it through a callback supplied by
 * the caller. InitializeAsync reads the callbacks, the minimum length and the close-on-remove flag
 * from the navigation parameters. AddNumber, RemoveNumber and Apply then work on the private _pin,
 * and every change goes through SetPin so that Message shows one star per digit. Apply rejects a
 * PIN shorter than the minimum with a message and keeps it for further typing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;

namespace SolbeZo.ViewModel;

/// <summary>
/// The PIN keypad. The caller passes what to do with an entered PIN (OnEnter, true when accepted)
/// and how to close the page (OnClose); removing from an empty PIN closes it when CloseOnRemove.
/// </summary>
internal sealed partial class EnterPinCodeViewModel : ViewModelBase
{
    private Func<string, bool> _onEnter;
    private Func<INavigationService, Task> _onClose;
    private short _minPinLength;
    private bool _closeOnRemove;
    private string _pin = string.Empty;

    public EnterPinCodeViewModel(ILogger<EnterPinCodeViewModel> logger) => Logger = logger;

    public override string Id => nameof(EnterPinCodeViewModel);

    protected override ILogger Logger { get; }

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private string message;

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        Name = parameters.GetValue<string>(nameof(Name));
        _onEnter = parameters.GetValue<Func<string, bool>>("OnEnter");
        _onClose = parameters.GetValue<Func<INavigationService, Task>>("OnClose");
        _minPinLength = parameters.GetValue<short>(NavParams.MinPinLength);
        _closeOnRemove = parameters.GetValue<bool>("CloseOnRemove");
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void AddNumber(string digit) => SetPin(_pin + digit);

    [RelayCommand]
    private Task RemoveNumber()
    {
        // Drops the last digit, so "123" becomes "12". Only a PIN that is already empty can
        // trigger closing.
        if (_pin.Length > 0)
            SetPin(_pin[..^1]);
        else if (_closeOnRemove)
            return Close();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task Apply()
    {
        if (_pin.Length < _minPinLength)
        {
            Message = $"The PIN has at least {_minPinLength} digits";
            return Task.CompletedTask;
        }
        // A missing OnEnter callback counts as a rejection. The PIN is cleared whether it was
        // accepted or not.
        var accepted = _onEnter?.Invoke(_pin) ?? false;
        SetPin(string.Empty);
        if (accepted)
            return Close();
        Message = "Wrong PIN";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Without an OnClose callback the page simply navigates back.
    /// </summary>
    private Task Close() => _onClose is null ? Navigation.GoBackAsync() : _onClose(Navigation);

    private void SetPin(string pin)
    {
        _pin = pin;
        // For example, a four-digit PIN shows as "****".
        Message = new string('*', pin.Length);
    }
}
