/*
 * Provides preset view models that compare by preset Id and keep a Name. Renaming a preset
 * re-checks an editor's Save command. The concrete basic variant stores its model and copies the
 * model's name into Name on each update. Unlike the base, it compares by the model itself instead
 * of by Id.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Microsoft.Maui.Dispatching;

namespace SolbeZo.ViewModel;


abstract partial class BasePresetViewModel<TData> : UpdatableViewModelBase<TData>, IPresetViewModel<TData>
	where TData : IGenericPresetData
{
	protected readonly IDispatcherProvider _dispatcherProvider;

	/// <summary>
	/// Defaults to null!, so a subclass must assign it before anything calls it.
	/// </summary>
	protected Func<Lazy<TrulyObservableCollection<IDestination>>> GetDestinations { get; set; } = null!;

	public TrulyObservableCollection<IPresetDestination> Destinations { get; } = [];

	public override string Id => Model?.Id ?? string.Empty;

	public BasePresetViewModel(IDispatcherProvider dispatcherProvider)
	{
		Guard.IsNotNull(dispatcherProvider);
		_dispatcherProvider = dispatcherProvider;
	}

	/// <summary>
	/// Comparison is by Id only, so two presets with the same Id are equal even when their names
	/// differ.
	/// </summary>
	public bool Equals(IPresetViewModel<TData>? other) =>
		other is not null && Id.Equals(other.Id);

	public bool Equals(IPresetViewModel? other) =>
		other is not null && Id.Equals(other.Id);

	[ObservableProperty]
	private string _name = string.Empty;

	// The editors save only with a name, so a new name re-checks their Save.
	partial void OnNameChanged(string value) => (this as IElementEditor)?.SaveCommand.NotifyCanExecuteChanged();
}


partial class BasicPresetViewModel<TData> : BasePresetViewModel<TData>, IEquatable<BasicPresetViewModel<TData>>
	where TData : IGenericPresetData
{
	public BasicPresetViewModel(TData model, IDispatcherProvider dispatcherProvider) : base(dispatcherProvider)
	{
		// Runs the update at construction, so Name and Model are filled before the object is
		// returned.
		UpdateFromModel(model);
	}

	public override TData Model => _model;
	private TData _model;

	public override void UpdateFromModel(TData model)
	{
		_model = model;
		// Assigning Name goes through the generated setter, which runs OnNameChanged and re-checks
		// Save.
		Name = model.Name;
		OnPropertyChanged(nameof(Model));
	}

	public bool Equals(BasicPresetViewModel<TData>? other)
	{
		if (other is null) return false;
		if (ReferenceEquals(this, other)) return true;
		// Uses the model type's default equality rather than the Id comparison the base interfaces
		// use.
		return EqualityComparer<TData>.Default.Equals(_model, other._model);
	}

	public override bool Equals(object? obj)
	{
		if (obj is null) return false;
		if (ReferenceEquals(this, obj)) return true;
		// The exact runtime type must match, so a subclass instance never equals a plain
		// BasicPresetViewModel.
		if (obj.GetType() != GetType()) return false;
		return Equals((BasicPresetViewModel<TData>)obj);
	}

	public override int GetHashCode()
	{
		return EqualityComparer<TData>.Default.GetHashCode(_model);
	}
}
