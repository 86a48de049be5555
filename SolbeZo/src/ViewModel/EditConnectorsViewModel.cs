/*
 * Loads the inputs or outputs of one device, wraps each in an editor view model, and saves them
 * all in one upsert. InitializeAsync reads the device Id and node type, then loads through
 * UpdateView; which connectors GetConnectors yields is left to subclasses. Colour edits go through
 * the colour picker page and back: EditColor sends the connector Id and its current colour, and
 * OnNavigatedTo writes the returned colour onto the editor with that Id. Save leaves the page only
 * after the upsert succeeds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using Prism.Navigation;
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Extensions;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel;

/// <summary>
/// Edits the inputs or the outputs (Type, from "EnumFlag") of the device with the given Id:
/// names, colours through the colour picker, and enable flags, saved together.
/// </summary>
internal abstract partial class EditConnectorsViewModel<TConnector, TEditor> : ViewModelBase, IEditConnectors
    where TConnector : class, IConnector, ITableData, IWithNameSetter, IWithEnableSetter
    where TEditor : ConnectorEditorViewModel<TConnector>
{
    protected readonly ICloudTable<TConnector> configProvider;
    private readonly IContainerProvider _containerProvider;
    private string _id;

    protected EditConnectorsViewModel(ILogger<EditConnectorsViewModel<TConnector, TEditor>> logger, ICloudTable<TConnector> cp, IContainerProvider containerProvider)
    {
        Logger = logger;
        configProvider = cp;
        _containerProvider = containerProvider;
    }

    protected override ILogger Logger { get; }

    public override string Id => _id;

    public eNodeType Type { get; private set; }

    public string PageTitle => Type == eNodeType.Input ? "Inputs" : "Outputs";

    public TrulyObservableCollection<IConnectorEditorViewModel> Connectors { get; } = [];

    [ObservableProperty]
    private bool isBusy;

    internal abstract IAsyncEnumerable<TConnector> GetConnectors();

    public override async Task InitializeAsync(INavigationParameters parameters)
    {
        _id = parameters.GetId();
        Type = parameters.GetValue<eNodeType>("EnumFlag");
        // PageTitle is computed from Type, so its change has to be raised by hand.
        OnPropertyChanged(nameof(PageTitle));
        await UpdateView(false);
    }

    [RelayCommand]
    private async Task UpdateView(bool sync)
    {
        if (sync)
            await configProvider.Sync();
        // When sync is true, the table is synced before it is read. The list is ordered by
        // connector Number and replaced wholesale, and each connector becomes a TEditor resolved
        // from the container with the connector as its constructor argument.
        var connectors = await GetConnectors().OrderBy(x => x.Number).ToListAsync();
        Connectors.ReplaceRange(connectors.Select(x => _containerProvider.Resolve<TEditor>((typeof(TConnector), x))));
    }

    [RelayCommand]
    private Task EditColor(object connector) => connector is IConnectorEditorViewModel editor
        ? Navigate("ColorPicker", ("Id", editor.Id), ("Color", editor.ButtonColor))
        : Task.CompletedTask;

    /// <summary>
    /// Back from the colour picker with the colour chosen for one connector.
    /// </summary>
    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        // Coming back without a Color value, or with an Id that matches no editor, leaves the list
        // unchanged.
        if (parameters.GetValue<ColorItem>("Color") is { } item
            && Connectors.FirstOrDefault(x => x.Id == parameters.GetId()) is { } editor)
            editor.ButtonColor = item.color.GetColorHex();
    }

    [RelayCommand]
    private async Task Save()
    {
        IsBusy = true;
        try
        {
            // The model of every editor is written, whether it was edited or not. A failure goes
            // to HandleError and the page stays open.
            await configProvider.UpsertItems(Connectors.OfType<TEditor>().Select(x => x.Model), CancellationToken.None);
            await Navigation.GoBackAsync();
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
