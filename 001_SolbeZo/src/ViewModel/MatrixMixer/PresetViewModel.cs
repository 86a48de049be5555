using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Service;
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

internal sealed partial class PresetViewModel<TPresetDestination, TData> : BasePresetViewModel<TData>, IElementEditor, IEquatable<PresetViewModel<TPresetDestination, TData>>
	where TPresetDestination : IPresetDestination, IEquatable<TPresetDestination>
	where TData : IMatrixPresetData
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
		Sources = parameters.GetSources();
		GetDestinations = parameters.GetDestinations();
		IsEdit = parameters.GetEditFlag();

		UpdateFromModel(parameters.GetModel<TData>());

		return Task.CompletedTask;
	}

	[RelayCommand]
	protected Task Cancel() => Navigation.ReturnToParent(_model);

	[RelayCommand]
	protected async Task Save(CancellationToken cts = default)
	{
		var kvps = await GetIoPairs().ToListAsync();

		// Any output that has a stored pair is rebound to that pair's input, replacing the user's
		// choice for that output.
		foreach (var dest in Destinations.OfType<IPresetDestination>())
		{
			var kvp = kvps.FirstOrDefault(x => x.Output == dest.Model.Number);
			if (kvp != null)
			{
				var destinationIndex = Destinations.IndexOf(dest);
				// First throws if no source has the pair's input number.
				var sourceIndex = Sources.Value.IndexOf(Sources.Value.First(x => x.Number == kvp.Input));
				Destinations[destinationIndex] = _container.Resolve<TPresetDestination>((typeof(IDestination), dest.Model)).Set(Sources.Value[sourceIndex]);
				Destinations[destinationIndex].IsEdit = false;
			}
		}

		// Destinations numbered zero are removed before they are written to the model.
		Destinations.RemoveWhere(x => x.Number == 0);
		Destinations.ForEach(x => x.IsEdit = false);

		_model.Set(Destinations);

		// A default Id marks a new preset; AddAsync supplies its Id.
		if (_model.Id == default)
			_model.Id = await configProvider.AddAsync(_model, cts);
		else
			await configProvider.UpdateAsync(_model, cts);

		await Navigation.ReturnToParent(_model);
	}

	private IAsyncEnumerable<InputOutputPair> GetIoPairs()
	{
		return _inputOutputPairs.GetItems(x => x.Preset == _model.Id);
	}

	public override void UpdateFromModel(TData presetData)
	{
		// Runs on the main thread because it replaces the bound Destinations collection.
		_dispatcherProvider.BeginInvokeOnMainThreadSafely(async () =>
		{
			// The old collection is disposed before a new one replaces it.
			Destinations.Dispose();

			var kvps = await _inputOutputPairs.GetItems(x => x.Preset == _model.Id)
					.ToListAsync();

			// Detach the handler from the old collection before it is replaced, and reattach it to
			// the new one once it is fully built, so the rebuild itself raises no change events.
			Destinations.CollectionChanged -= Destinations_CollectionChanged;

			// Each destination with a stored pair for its output number gets that pair's input as
			// its source. The list is then padded with destinations bound to UnknownSource; the
			// pad count is the source count minus the current destination count.
			Destinations =
			[
				.. GetDestinations()
					.Select(x => _container.Resolve<TPresetDestination>((typeof(IDestination), x)))
					.ForEach(dest =>
					{
						var kvp = kvps.FirstOrDefault(x => dest.Model.Number == x.Output);
						if (kvp == null) return;

						var number = ((IWithNumber)Sources.Value.FirstOrDefault(x => x.Number == kvp.Input)).Number;
						dest.Source = Sources.Value
							.FirstOrDefault(x => x.Number == number);
						dest.IsEdit = false;
					})
					.Cast<IDestinationViewModel>(),
				.. Enumerable.Range(1, Sources.Value.Count - Destinations.Count)
					.Select(i => _container.Resolve<IDestination>().Set(UnknownSource.GetInstance()))
					.ForEach(x => x.IsEdit = false)
			];

			var ids = Destinations.ToList().ConvertAll(x => x.GetIdentifier())
				.Concat(presetData.GetBlocks());

			IsEdit = false;
			Destinations.CollectionChanged += Destinations_CollectionChanged;
			// The model is set last, from the destination identifiers followed by the preset's
			// blocks.
			_model = presetData.Set(ids);
		}, this);
	}

	protected override ILogger Logger { get; }

	public bool Equals(PresetViewModel<TPresetDestination, TData> other)
	{
		return base.Equals(other);
	}
}
