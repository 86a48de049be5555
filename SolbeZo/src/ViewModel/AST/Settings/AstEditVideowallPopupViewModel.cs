using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using SolbeZo.Devices.AST;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using SolbeZo.ViewModel.VideoWall;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Common;
using Prism.Events;
using Prism.Navigation;

namespace SolbeZo.ViewModel.AST.Settings;

/// <summary>
/// Represents an AST Edit videowall popup view model.
/// </summary>
internal sealed partial class AstEditVideowallPopupViewModel : BaseVideowallViewModel<Videowall, NodeVideowallParameters>
{
	private readonly ICloudTable<Videowall> configProvider;

	/// <summary>
	/// Gets the endpoints.
	/// </summary>
	/// <value>
	/// The endpoints.
	/// </value>
	public TrulyObservableCollection<GridButtonViewModel<NodeVideowallParameters>> Endpoints { get; } = [];

	[ObservableProperty]
	private short horCount = 1;

	[ObservableProperty]
	private short vertCount = 1;
	[ObservableProperty]
	private bool isUpdating;

	private CancellationTokenSource? saveCts;

	/// <summary>
	/// Initializes a new instance of the <see cref="AstEditVideowallPopupViewModel"/> class.
	/// </summary>
	/// <param name="cp">Provider of Videowall configuration.</param>
	/// <param name="destinationParams">Provider of the node videowall parameters.</param>
	/// <param name="logger">The logger.</param>
	/// <exception cref="ArgumentNullException">cp</exception>
	public AstEditVideowallPopupViewModel(ICloudTable<Videowall> cp, ICloudTable<NodeVideowallParameters> destinationParams, ILogger<AstEditVideowallPopupViewModel> logger) : base(destinationParams)
	{
		Guard.IsNotNull(cp, nameof(cp));
		configProvider = cp;
		Logger = logger;

		PropertyChanged += (s, a) =>
		{
			switch (a.PropertyName)
			{
				case nameof(Name):
					OnPropertyChanged(nameof(WindowTitle));
					break;
				// The grid is rebuilt without awaiting, so PropertyChanged returns before
				// Endpoints changes.
				case nameof(VertCount) or nameof(HorCount):
					UpdateEndpoints().FireAndForgetSafeAsync(this);
					break;
			}
		};
	}

	/// <summary>
	/// Update self from model.
	/// </summary>
	/// <param name="model">The videowall model.</param>
	public override void UpdateFromModel(Videowall model)
	{
		base.UpdateFromModel(model);
		HorCount = (short)model.HorCount;
		VertCount = (short)model.VertCount;
	}

	/// <summary>
	/// The walls page says whether it opens a stored wall; the flag is set before the model, whose
	/// name then refreshes WindowTitle.
	/// </summary>
	public override Task InitializeAsync(INavigationParameters parameters)
	{
		IsEdit = parameters.GetEditFlag();
		return base.InitializeAsync(parameters);
	}

	/// <summary>
	/// Raises the navigated to event.
	/// </summary>
	/// <param name="parameters">The parameters.</param>
	public override void OnNavigatedTo(INavigationParameters parameters)
	{
		if (parameters.GetNavigationMode() == NavigationMode.Back)
		{
			if (parameters.GetPreviousRoute() == "AstVideowallEndpointSettings" &&
				parameters.WasSaved())
			{
				NodeVideowallParameters saved = parameters.GetModel<NodeVideowallParameters>();
				Guard.IsNotNull(saved, nameof(saved));
				Logger.LogDebug("Assigned node {0} to {1} x {2}", saved.DestinationId, saved.PositionX, saved.PositionY);
				updateEndpoint(saved);
			}
		}
	}

	internal void updateEndpoint(NodeVideowallParameters saved)
	{
		// First throws if no endpoint has the saved Id.
		Endpoints.First(x => x.Id == saved.Id).UpdateFromModel(saved);
	}

	public string WindowTitle => this.IsEdit ? "Edit " + Name + " videowall" : "New videowall";

	/// <summary>
	/// Occurs when modify grid.
	/// </summary>
	/// <value>
	/// The modify grid.
	/// </value>
	public event ModifyGrid? ModifyGrid;

	private async IAsyncEnumerable<NodeVideowallParameters> PrepareResults()
	{
		for (int r = 0; r < VertCount; r++)
		{
			for (int c = 0; c < HorCount; c++)
			{
				// An in-memory endpoint takes precedence, so assignments made in this popup win
				// over stored values.
				NodeVideowallParameters? existing = Endpoints.FirstOrDefault(x => x.Model.PositionX == c && x.Model.PositionY == r)?.Model;
				if (existing is not null)
				{
					yield return existing;
					continue;
				}
				// Positions with no view model are read from the store, or created fresh when
				// absent.
				yield return await this.GetVideowallParam(c, r);
			}
		}
		yield break;
	}

	private bool updatePending;

	private async Task UpdateEndpoints()
	{
		// A count change made while an update is running (a stepper move, or the second count
		// of a loaded wall) is applied once that update ends.
		updatePending = IsUpdating;
		if (!IsUpdating)
		{
			IsUpdating = true;
			try
			{
				// The grid is told the new size before Endpoints is trimmed or extended.
				ModifyGrid?.Invoke(HorCount, VertCount);
				// remove indexes out of range
				if (Endpoints.Any(x => x.Model.PositionY >= VertCount || x.Model.PositionX >= HorCount))
				{
					// ToList takes a snapshot, because removing items while enumerating the live
					// collection would throw.
					foreach (var param in Endpoints.Where(x => x.Model.PositionY >= VertCount || x.Model.PositionX >= HorCount).ToList())
					{
						Endpoints.Remove(param);
					}
				}

				// add new lines
				if (Endpoints.Count == 0 || Endpoints.Max(x => x.Model.PositionY) < VertCount - 1)
				{
					// Starts at the highest existing row, or 0 when empty, so that row is visited
					// again. SetEndpointViewModel refreshes positions that already exist instead
					// of adding duplicates.
					for (int r = Endpoints.Select(x => x.Model.PositionY).Prepend(0).Max(); r < VertCount; r++)
					{
						for (int c = 0; c < HorCount; c++)
						{
							await SetEndpointViewModel(c, r);
						}
					}
				}
				// add new rows
				if (Endpoints.Count == 0 || Endpoints.Max(x => x.Model.PositionX) < HorCount - 1)
				{
					// Same pass for columns. Here the outer loop is over the columns, e.g. growing
					// from 2 to 3 columns on 2 rows fills (2,0) and (2,1).
					for (int c = Endpoints.Select(x => x.Model.PositionX).Prepend(0).Max(); c < HorCount; c++)
					{
						for (int r = 0; r < VertCount; r++)
						{
							await SetEndpointViewModel(c, r);
						}
					}
				}
			}
			finally
			{
				IsUpdating = false;
			}
			if (updatePending)
				await UpdateEndpoints();
		}
	}

	private bool CanSave => !IsBusy;

	/// <summary>
	/// Triggered when popup is done.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanSave))]
	internal async Task Save()
	{
		this.saveCts = new CancellationTokenSource();
		IsBusy = true;
		try
		{
			Message = "";
			if (string.IsNullOrWhiteSpace(Name))
			{
				Message = "Name can't be empty";
				IsBusy = false;
				return;
			}
			// Only a grid of at least 2 × 2 can be saved.
			if (HorCount < 2 || VertCount < 2)
			{
				Message = "At least 2 rows and 2 columns are required";
				IsBusy = false;
				return;
			}
			// Only endpoints inside the current grid are checked; stale ones beyond the bounds
			// don't block saving.
			if (Endpoints.Where(x => x.Model.PositionX >= 0 && x.Model.PositionX < HorCount && x.Model.PositionY >= 0 && x.Model.PositionY < VertCount)
				.Any(x => !x.Model.IsNodeAssigned()))
			{
				Message = "Not all positions are assigned";
				IsBusy = false;
				return;
			}

			// Each assigned DestinationId may appear at one position only.
			if (Endpoints.Where(x => x.Model.PositionX >= 0 && x.Model.PositionX < HorCount &&
				x.Model.PositionY >= 0 && x.Model.PositionY < VertCount &&
				x.Model.IsNodeAssigned())
				.Select(x => x.Model.DestinationId).GroupBy(x => x).Where(x => x.Count() > 1).Any())
			{
				Message = "You can't assign single node to multiple positions";
				IsBusy = false;
				return;
			}

			// Yields exactly VertCount × HorCount entries in row-major order, e.g. 2 rows × 3
			// columns give 6.
			NodeVideowallParameters[] values = await this.PrepareResults().ToArrayAsync();
			NodeVideowallParameters[] nodesResult = values.UpdateValues().ToArray();
			if (nodesResult.All(x => x.IsNodeAssigned()))
			{
				Videowall? result = await configProvider.UpsertItem(PrepareData(), saveCts.Token);
				// Cancellation is checked after the wall upsert, so the wall may already be stored
				// while its node positions are not.
				if (saveCts.IsCancellationRequested)
				{
					await Navigation.ReturnToParent(Model);
					return;
				}
				if (result is not null)
				{
					// The stored id is copied back and handed to every node before the node
					// upsert, so the nodes reference this wall.
					Model.Id = result.Id;
					IsEdit = true;
					foreach (NodeVideowallParameters nvwp in nodesResult)
					{
						nvwp.SetVwParamsId(Model.Id, Model.GroupId);
					}
					nodesResult = await this._destinationParams.UpsertItems(nodesResult, saveCts.Token);

					if (saveCts.IsCancellationRequested)
					{
						await Navigation.ReturnToParent(Model);
						return;
					}
					await Navigation.UpsertToParent(Model);
				}
				else
				{
					Message = "Sorry something went wrong";
				}
			}
			else
			{
				Message = "Not all nodes are assigned";
			}
		}
		catch (OperationCanceledException) when (saveCts.IsCancellationRequested)
		{
			// Cancel stopped a store call of the save: back to the parent, as the checks above do.
			await Navigation.ReturnToParent(Model);
		}
		finally
		{
			IsBusy = false;
		}
	}

	internal Videowall PrepareData()
	{
		Model.Name = Name;
		Model.HorCount = HorCount;
		Model.VertCount = VertCount;
		Model.ButtonColor = ButtonColor;
		return Model;
	}

	/// <summary>
	/// Called upon the cancel can buttons pressé
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanSave))]
	internal async Task Cancel()
	{
		if (IsBusy)
		{
			// saveCts is created at the start of Save, so it exists whenever IsBusy was set by a
			// save.
			saveCts!.Cancel();
		}
		else
		{
			await Navigation.ReturnToParent(Model);
			if (IsEdit)
			{
				// After leaving, the view model is reloaded from Model, which discards unsaved
				// edits.
				UpdateFromModel(Model);
			}
		}
	}

	/// <summary>
	/// Removes the this.
	/// </summary>
	[RelayCommand]
	internal async Task Remove(CancellationToken cts)
	{
		await configProvider.DeleteItem(Model.Id, cts);
	}

	private async Task SetEndpointViewModel(int PosX, int PosY)
	{
		NodeVideowallParameters param = await this.GetVideowallParam(PosX, PosY);

		if (Endpoints.Any(x => x.Model.PositionX == PosX && x.Model.PositionY == PosY))
		{
			Endpoints.First(x => x.Model.PositionX == PosX && x.Model.PositionY == PosY).UpdateFromModel(param);
		}
		else
		{
			GridButtonViewModel<NodeVideowallParameters> endpointViewModel = new(param, this.GetDestinationNameById);
			Endpoints.Add(endpointViewModel);
		}
	}

	private string GetDestinationNameById(NodeVideowallParameters p)
	{
		// Shows "None" when there are no destinations or the id isn't found.
		return _destinations?.InvokeLazy().FirstOrDefault(x => x.Id == p.DestinationId)?.Name ?? "None";
	}

	private async Task<NodeVideowallParameters> GetVideowallParam(int x, int y)
	{
		NodeVideowallParameters? param = await this._destinationParams.GetItems(p => p.VideowallId == Model.Id && p.PositionX == x && p.PositionY == y).FirstOrDefaultAsync();
		// A new entry gets a fresh Guid id and inherits the wall's group and id.
		param ??= new NodeVideowallParameters() { GroupId = Model.GroupId, VideowallId = Model.Id, PositionX = x, PositionY = y, Id = Guid.NewGuid().ToString() };
		return param;
	}

	/// <summary>
	/// Count of the number of destinations.
	/// </summary>
	/// <value>
	/// The destinations count.
	/// </value>
	internal int DestinationsCount => this._destinations?.Invoke().Value.Count() ?? 0;

	/// <summary>
	/// Called when the column stepper value changed.
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="e">The e.</param>
	public void OnColumnStepperValueChanged(object sender, ValueChangedEventArgs e)
	{
		if (sender is Microsoft.Maui.Controls.Stepper stepper)
		{
			// The stepper is set back at the end of this handler, which fires the event again with
			// an equal value; returning here stops that loop.
			if (HorCount == (short)e.NewValue)
				return;
			// Each screen needs its own node, e.g. 3 rows going to 4 columns need 12 destinations.
			if ((e.NewValue * VertCount) > DestinationsCount)
				Message = "Not enough nodes to add another column";
			else
			{
				HorCount = (short)e.NewValue;
				if (MessageShow)
					Message = "";
			}
			// When a change is rejected, the stepper snaps back to the count actually kept.
			if (HorCount != 0)
				stepper.Value = (double)HorCount;
		}
	}

	/// <summary>
	/// Called when the row stepper value changed.
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="e">The e.</param>
	public void OnRowStepperValueChanged(object sender, ValueChangedEventArgs e)
	{
		if (sender is Microsoft.Maui.Controls.Stepper stepper)
		{
			if (VertCount == (short)e.NewValue)
				return;
			// Same rule as for columns, e.g. 4 columns going to 3 rows need 12 destinations.
			if ((e.NewValue * HorCount) > DestinationsCount)
				Message = "Not enough nodes to add another row";
			else
			{
				VertCount = (short)e.NewValue;
				if (MessageShow)
					Message = "";
			}
			if (VertCount != 0)
				stepper.Value = (double)VertCount;
		}
	}

	protected override ILogger Logger { get; }

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SaveCommand))]
	private bool isBusy;

	[ObservableProperty]
	private bool isEdit;

	public override void OnNavigatedFrom(INavigationParameters parameters)
	{
		if (parameters.GetNavigationMode() == NavigationMode.Back)
		{
			// On the way back, the parent receives the route, the model and whether the wall now
			// exists.
			parameters.AddLastRoute("AstVideowallNodeSettings")
				.AddModel(Model)
				.Add(nameof(IsEdit), IsEdit);
		}
	}

	/// <summary>
	/// Navigates to details of selected endpoint.
	/// </summary>
	/// <param name="button">The button.</param>
	[RelayCommand]
	internal async Task OpenEndpoint(Microsoft.Maui.Controls.Button button)
	{
		GridButtonViewModel<NodeVideowallParameters>? em = button.BindingContext as GridButtonViewModel<NodeVideowallParameters>;
		Guard.IsNotNull(em, nameof(em));
		await Navigation.NavigateAsync("AstVideowallEndpointSettings", (nameof(em.Model), em.Model), ("Destinations", _destinations), NavParams.UseModalInstance);
	}

	public override void OnAppearing()
	{
		if (_destinations is not null)
		{
			var dests = _destinations.Invoke().Value;
			// The editor appears again after each cell popup: taken off first, the handlers are on
			// once, and Destroy removes them from the same collection instance.
			dests.ItemPropertyChanged -= Value_ItemPropertyChanged;
			dests.CollectionChanged -= Value_CollectionChanged;
			dests.ItemPropertyChanged += Value_ItemPropertyChanged;
			dests.CollectionChanged += Value_CollectionChanged;
		}
	}

	public override void Destroy()
	{
		base.Destroy();
		if (_destinations is not null)
		{
			var dests = _destinations.Invoke().Value;
			dests.ItemPropertyChanged -= Value_ItemPropertyChanged;
			dests.CollectionChanged -= Value_CollectionChanged;
		}
	}
}
