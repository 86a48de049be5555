/*
 * Represents one destination connector that routes an audio and video source to itself through a
 * supplied route delegate. While a route is in progress, IsBusy blocks further routing. On success
 * the current source is updated. On failure the error goes to the shared Message. Equality with
 * other destinations is by Id alone.
 */
#nullable enable

using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Diagnostics.CodeAnalysis;

namespace SolbeZo.ViewModel;

/// <summary>
/// Represents a Radio Button part of a VideoWall.Destination
/// </summary>
internal partial class DestinationConnectorViewModel<TConnector> : BaseConnectorViewModel<TConnector>, IVwDesinationPart, IEquatable<DestinationConnectorViewModel<TConnector>>
	where TConnector : class, IConnectorBase
{
	[return: NotNull]
	protected override ILogger Logger { get; }

	public DestinationConnectorViewModel(
		TConnector connector,
		RouteDelegate<ISource, IDestination> routeHandler,
		bool hasDisplay,
		ILogger<DestinationConnectorViewModel<TConnector>> logger,
		Func<string>? currentVwId = null)
	{
		Guard.IsNotNull(routeHandler);
		Guard.IsNotNull(logger);
		// The route delegate is checked for null up front, so Route can call it without a null
		// check.
		this.routeHandler = routeHandler;

		this._currentVwId = currentVwId;
		HasDisplay = hasDisplay;
		Logger = logger;
		// Runs last, after Logger and the other fields are set.
		UpdateFromModel(connector);
	}

	/// <summary>
	/// Evaluated on each read, so it follows the videowall the caller currently reports; empty when
	/// no lookup was given.
	/// </summary>
	public string VideowallId => _currentVwId?.Invoke() ?? string.Empty;

	[ObservableProperty]
	private bool selected;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CurrentSourceName))]
	private ISource? currentSource;

	[ObservableProperty]
	private bool hasDisplay;

	[ObservableProperty]
	private bool displayState;

	public string CurrentSourceName => CurrentSource is not null ? CurrentSource.Name : "None";


	// Routing related Members

	private readonly RouteDelegate<ISource, IDestination> routeHandler;
	private readonly Func<string>? _currentVwId;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(RouteCommand))]
	private bool isBusy;

	/// <summary>
	/// Reads the field directly: routing is refused while busy, or when the requested source equals
	/// the one already live.
	/// </summary>
	private bool CanRoute(ISource newSource) =>
		!IsBusy && (currentSource is null || !currentSource.Equals(newSource));

	[RelayCommand(CanExecute = nameof(CanRoute))]
	public async Task Route(ISource source)
	{
		// Setting IsBusy raises RouteCommand's CanExecute, disabling the command until the finally
		// block clears it.
		IsBusy = true;
		try
		{
			// Both signal flags are always requested, so audio and video are routed together.
			await routeHandler(eSignalType.Audio | eSignalType.Video, source, this);
			// The live source is updated only after the handler succeeds; on an exception it keeps
			// the previous value and the row shows the error.
			CurrentSource = source;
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

	/// <summary>
	/// Only Id is compared here, unlike the base class, which also compares GroupId.
	/// </summary>
	public bool Equals(IDestination? other) =>
		other is not null && Id.Equals(other.Id);

	public bool Equals(DestinationConnectorViewModel<TConnector>? other) =>
		Equals((IDestination?)other);

	public bool Equals(IVwDesinationPart? other) =>
		Equals((IDestination?)other);
}
