/*
 * The fields are copied from the node passed as the navigation Model and go back onto that same
 * node object, which the list page also holds. A failed attempt leaves the new settings on the
 * node and shows a message instead of leaving the page; IsBusy guards Save against a second run.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;

namespace SolbeZo.ViewModel.AST.Settings;

/// <summary>
/// Adds or edits one node: its name and how it is reached. Save hands the settings to the node and,
/// once the node accepts them, stores them and returns the node to the list.
/// </summary>
internal sealed partial class NodeSettingsPopupViewModel : ViewModelBase<IIpNodeDevice>, INodeSettingsPopupViewModel
{
    private readonly ICloudTable<Node> _nodes;
    private IIpNodeDevice _model;

    [ObservableProperty] private string name;
    [ObservableProperty] private string hostname;
    [ObservableProperty] private ushort port;
    [ObservableProperty] private string username;
    [ObservableProperty] private string password;
    [ObservableProperty] private bool isEdit;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MessageShow))] private string message;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool isBusy;

    public NodeSettingsPopupViewModel(ICloudTable<Node> nodes, ILogger<NodeSettingsPopupViewModel> logger)
    {
        _nodes = nodes;
        Logger = logger;
    }

    protected override ILogger Logger { get; }

    public override IIpNodeDevice Model => _model;

    public override string Id => _model.Id;

    public bool Online => _model.Online;

    public bool HasOnlineProperty => true;

    public bool MessageShow => !string.IsNullOrWhiteSpace(Message);

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        _model = parameters.GetModel<IIpNodeDevice>();
        IsEdit = parameters.GetEditFlag();
        (Name, Hostname, Port, Username, Password) = (_model.Name, _model.Hostname, _model.Port, _model.Username, _model.Password);
        return Task.CompletedTask;
    }

    private bool CanSave => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save(CancellationToken ct)
    {
        IsBusy = true;
        // Clears the last message so MessageShow hides it while this attempt runs.
        Message = "";
        try
        {
            // The name goes to the node with its current colour and number, which this popup does
            // not edit.
            _model.UpdateViewController(Name, _model.ButtonColor, _model.Number);
            // A null password is sent as empty, and the stored record gets the same.
            var accepted = await _model.UpdateController(Hostname, Port, Username, Password ?? "", ct);
            // Online is read from the node, which the attempt may have changed, so its change is
            // raised whether or not the node accepted.
            OnPropertyChanged(nameof(Online));
            if (!accepted)
            {
                Message = $"Can't reach {Hostname}:{Port}, please check the address and the login";
                return;
            }
            // The record takes Id, Number and Type from the node, so an edit overwrites that
            // node's record instead of adding another.
            await _nodes.UpsertItem(new Node(_model.GroupId, Hostname, Port, Username, Password ?? "", Name, _model.ButtonColor)
            {
                Id = _model.Id, Number = _model.Number, Type = _model.Type
            }, ct);
            await Navigation.UpsertToParent(_model);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from either call becomes the message; other exceptions pass on,
            // and finally still clears IsBusy.
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Save hands the settings to the node before it tries them: a cancelled edit puts the stored
    /// ones back on the node.
    /// </summary>
    [RelayCommand]
    private async Task Cancel()
    {
        // Only in edit mode with a stored record for the node's Id; otherwise the node keeps what
        // Save last put on it.
        if (IsEdit && await _nodes.GetItem(_model.Id) is { } stored)
        {
            _model.UpdateViewController(stored.Name, stored.ButtonColor, stored.Number);
            await _model.UpdateController(stored.Hostname, stored.Port, stored.Username, stored.Password);
        }
        await Navigation.ReturnToParent(_model);
    }
}
