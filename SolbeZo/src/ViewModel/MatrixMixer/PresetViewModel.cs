/*
 * Edits a matrix preset. Navigation supplies the sources, the output list and an optional stored
 * preset. UpdateFromModel builds one preset destination per output, turning it on and picking its
 * source from the input/output pairs stored under the preset's Id. Save upserts the preset,
 * deletes its old pairs, writes one pair per output that is on and has a source, and returns to
 * the parent page. Destinations is refilled later on the main thread, so the rows can briefly lag
 * the model.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Dispatching;
using Prism.Ioc;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.ViewModel.MatrixMixer;

internal sealed partial class PresetViewModel<TPresetDestination, TData> : BasePresetViewModel<TData>, IAddPresetViewModel, IElementEditor, IEquatable<PresetViewModel<TPresetDestination, TData>>
	where TPresetDestination : IPresetDestination, IEquatable<TPresetDestination>
	where TData : IMatrixPresetData, IWithNameSetter, IWithGroupIdSetter, new()
{
	private readonly IContainerProvider _container;
	private readonly ICloudTable<TData> configProvider;
	private readonly ICloudTable<InputOutputPair> _inputOutputPairs;

	private TData _model;

	[ObservableProperty]
	private Lazy<TrulyObservableCollection<ISource>> sources;

	[ObservableProperty]
	private bool isEdit;

	public PresetViewModel(IContainerProvider container, ICloudTable<TData> cp, ICloudTable<InputOutputPair> inputOutputPairs, ILogger<PresetViewModel<TPresetDestination, TData>> logger, IDispatcherProvider dispatcherProvider) : base(dispatcherProvider)
	{
		Guard.IsNotNull(cp);
		Guard.IsNotNull(inputOutputPairs);
		Guard.IsNotNull(logger);

		_container = container;
		this.configProvider = cp;
		_inputOutputPairs = inputOutputPairs;
		Logger = logger;
	}

	public override TData Model => _model;

	public override Task InitializeAsync(INavigationParameters parameters)
	{
		// GetDestinations must be set before UpdateFromModel, which calls it. A new preset reads
		// the first destination's GroupId, so an empty destination list makes First throw.
		Sources = parameters.GetSources();
		GetDestinations = parameters.GetDestinations();
		IsEdit = parameters.GetEditFlag();
		_pageRoute = parameters.GetPageRoute();

		// A new preset belongs to the device whose outputs it routes.
		UpdateFromModel(parameters.GetModel<TData>() ?? new TData { GroupId = GetDestinations().Value.First().GroupId });

		return Task.CompletedTask;
	}

	private string _pageRoute;

	public override void OnNavigatedFrom(INavigationParameters parameters) => parameters.AddLastRoute(_pageRoute);

	[RelayCommand]
	protected Task Cancel() => Navigation.ReturnToParent(_model);

	private bool CanSave() => !string.IsNullOrWhiteSpace(Name);

	/// <summary>
	/// Stores the preset, then one input/output pair for each output that is on and has a source;
	/// the pairs stored before are replaced.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanSave))]
	protected async Task Save(CancellationToken cts = default)
	{
		_model.Name = Name;
		// The pairs below use the Id of the item the upsert returns, not the one sent.
		_model = await configProvider.UpsertItem(_model, cts);

		// Old pairs are deleted before new ones are created. For example, a preset stored with
		// outputs 1 and 3 on and saved with only output 2 on ends with one pair, for output 2.
		await foreach (var pair in GetIoPairs())
			await _inputOutputPairs.DeleteItem(pair, cts);
		foreach (var dest in Destinations.Where(x => x.Enabled && x.SelectedSource is not null))
			await _inputOutputPairs.CreateItem(new InputOutputPair(true, dest.SelectedSource.Number, dest.Model.Number, _model.Id), cts);

		await Navigation.ReturnToParent(_model);
	}

	private IAsyncEnumerable<InputOutputPair> GetIoPairs()
	{
		return _inputOutputPairs.GetItems(x => x.PresetId == _model.Id);
	}

	public override void UpdateFromModel(TData presetData)
	{
		_model = presetData;
		Name = presetData.Name;
		// Runs on the main thread because it refills the bound Destinations collection.
		_dispatcherProvider.BeginInvokeOnMainThreadSafely(async () =>
		{
			// The pairs are awaited before Destinations is cleared, so clearing and refilling run
			// with no await in between.
			var kvps = await GetIoPairs().ToListAsync();
			Destinations.Clear();
			// Each output with a stored pair gets that pair's input as its source.
			foreach (var dest in GetDestinations().Value.Select(x => _container.Resolve<TPresetDestination>((typeof(IDestination), x))))
			{
				// An output with no stored pair stays off with no source. A pair whose input
				// matches no source keeps its Enabled flag but leaves the source null.
				var kvp = kvps.FirstOrDefault(x => dest.Model.Number == x.Output);
				dest.Enabled = kvp?.Enabled ?? false;
				dest.SelectedSource = kvp is null ? null : Sources.Value.FirstOrDefault(x => x.Number == kvp.Input);
				Destinations.Add(dest);
			}
		}, this);
	}

	protected override ILogger Logger { get; }

	public bool Equals(PresetViewModel<TPresetDestination, TData> other)
	{
		return base.Equals(other);
	}
}
