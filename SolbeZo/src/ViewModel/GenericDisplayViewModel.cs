/*
 * Wraps a display model for binding, exposing its id, receiver, a readable model name and its
 * on/off state, and turns state changes into power calls on the model. The constructor subscribes
 * to the model's PropertyChanged so that a State change made by the model is raised again as this
 * view model's State notification. Setting State and the toggle command both go through SetState,
 * which skips the call when the value already matches, awaits SetPower and then notifies.
 */
using System.ComponentModel.DataAnnotations;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace SolbeZo.ViewModel;

internal sealed partial class GenericDisplayViewModel: ViewModelBase<IGenericDisplay>, IGenericDisplayViewModel
{
    public override string Id => _model.Id;
    public string ReceiverId => _model.ReceiverId;
    public override IGenericDisplay Model => _model;

    private readonly IGenericDisplay _model;

    /// <summary>
    /// The factory is invoked only inside ReceiverName, not in the constructor.
    /// </summary>
    private readonly Func<Lazy<TrulyObservableCollection<IDestination>>> _getDestinations;

    [ObservableProperty]
    private string message = "";

    public GenericDisplayViewModel(IGenericDisplay display,
        Func<Lazy<TrulyObservableCollection<IDestination>>> getDestinations, ILogger<GenericDisplayViewModel> logger)
    {
        Guard.IsNotNull(display);
        Guard.IsNotNull(getDestinations);
        Guard.IsNotNull(logger);

        _model = display;
        _getDestinations = getDestinations;
        Logger = logger;
        _model.PropertyChanged += OnModelOnPropertyChanged;
    }

    private void OnModelOnPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only State is relayed, and any other model property change is ignored.
        switch (e.PropertyName)
        {
            case nameof(_model.State):
                OnPropertyChanged(nameof(State));

                break;
        }
    }

    /// <summary>
    /// Prefers the DisplayAttribute name found on the model's Model value and falls back to its
    /// ToString().
    /// </summary>
    public string ModelName => _model.Model.GetAttribute<DisplayAttribute>()?.Name ?? _model.Model.ToString();

    /// <summary>
    /// Matches ReceiverId against destination Ids, so an unknown receiver or a null Name gives an
    /// empty string.
    /// </summary>
    public string ReceiverName =>
        _getDestinations.InvokeLazy()
                   .FirstOrDefault(x => x.Id == _model.ReceiverId)
                   ?.Name
               ?? string.Empty;

    public bool State
    {
        get => _model.State;
        // A setter cannot await, so SetState runs without being awaited and the getter keeps
        // returning the model's value until the model changes.
        set => SetState(value, default).FireAndForgetSafeAsync(this);
    }

    [RelayCommand]
    public Task<bool> ToggleState(CancellationToken cts)
    {
        // The new value comes from the model, so true becomes false, and SetState's
        // skip-and-notify steps are reused.
        return SetState(!_model.State, cts);
    }

    public async Task<bool> SetState(bool state, CancellationToken cts)
    {
        // Already in the requested state, so SetPower is not called.
        if (state == State) return State;

        await _model.SetPower(state, cts);

        OnPropertyChanged(nameof(State));

        // Returns the model's state after the call, which may differ from the requested value if
        // SetPower did not apply it.
        return _model.State;
    }

    protected override ILogger Logger { get; }

    public override void HandleError(Exception ex)
    {
        Logger.LogError(ex, "");
        Message = ex.Message;
    }

    public bool Equals(IGenericDisplayViewModel? other)
    {
        // Two view models are equal when their Ids match in an ordinal string comparison.
        return Id.Equals(other.Id);
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj)) return true;

        return obj is IGenericDisplayViewModel other && Equals(other);
    }

    public override int GetHashCode()
    {
        return _model.GetHashCode();
    }
}
