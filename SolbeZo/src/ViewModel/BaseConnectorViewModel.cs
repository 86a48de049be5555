/*
 * Wraps a connector model as a bindable view model that reads its values from whatever model was
 * last passed to UpdateFromModel. Name and Enabled are writable only when the model implements the
 * matching setter interface. Optional traits such as online state and node type fall back to
 * defaults when the model lacks them. Changes the model raises itself reach derived classes
 * through OnModelPropertyChanged. Errors land in Message, and equality is decided by Id and
 * GroupId.
 */
#nullable enable
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace SolbeZo.ViewModel;


/// <summary>
/// Base Class for DestinationRadioButton ViewModel
/// </summary>
/// <typeparam name="TData"></typeparam>
abstract partial class BaseConnectorViewModel<TData> : UpdatableViewModelBase<TData>, IConnectorViewModel<TData>
	where TData : class, IConnectorBase
{
	/// <summary>
	/// Set only by UpdateFromModel, so ButtonColor, Number and Model all need that call to have run
	/// first; the attribute lets readers skip null checks.
	/// </summary>
	[NotNull]
	protected TData? _model;

	/// <summary>
	/// The generated Message property also raises MessageShow, so the error banner follows each
	/// HandleError call.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(MessageShow))]
	private string? _message;

	public override TData Model =>
		_model ?? throw new ArgumentNullException(nameof(_model));

	public override string Id =>
		_model?.Id ?? string.Empty;

	public string GroupId =>
		_model?.GroupId ?? string.Empty;

	public string Name
	{
		get => _model?.Name ?? string.Empty;
		set
		{
			// only in case of IWithName mode takes values from the outside
			if (_model is IWithNameSetter)
			{
				// SetProperty writes through the cast model and raises Name only when the value
				// differs; without IWithNameSetter the assignment is silently ignored.
				SetProperty(_model.Name, value, _model, (model, value) => ((IWithNameSetter)model).Name = value);
			}
		}
	}

	public bool Enabled
	{
		get => _model?.Enabled ?? false;
		set
		{
			// in case of IWithEnable takes values from the outside
			if (_model is IWithEnableSetter)
			{
				SetProperty(_model.Enabled, value, _model, (model, value) => ((IWithEnableSetter)model).Enabled = value);
			}
		}
	}

	public string ButtonColor
	{
		// A model with no colour shows the default colour rather than null.
		get => _model.ButtonColor ?? Constants.ColorsBase.Default;
		set => SetProperty(_model.ButtonColor, value, _model, (model, value) => model.ButtonColor = value);
	}

	public int Number
	{
		get => _model.Number;
		set => SetProperty(_model.Number, value, _model, (model, value) => model.Number = value);
	}

	public bool MessageShow =>
		!string.IsNullOrWhiteSpace(Message);

	/// <summary>
	/// IWithOnline Property, in case the Model has one
	/// </summary>
	public virtual bool Online =>
		(Model as IWithOnline)?.Online ?? false;

	/// <summary>
	/// IWithOnline Property, in case the Model has one
	/// </summary>
	public virtual bool HasOnlineProperty =>
		(Model as IWithOnline)?.HasOnlineProperty ?? false;

	public eNodeType Type =>
		(Model as IWithNodeType)?.Type ?? eNodeType.None;

	/// <summary>
	/// Hook for all children to hook in
	/// </summary>
	/// <param name="model"></param>
	public override void UpdateFromModel(TData model)
	{
		// Detaching from the old model first keeps its changes from reaching this view model, and
		// keeps the handler from being attached twice when the same model is passed again.
		Guard.IsNotNull(model);

		if (_model is INotifyPropertyChanged notifiable)
		{
			notifiable.PropertyChanged -= OnModelPropertyChanged;
		}
		_model = model;

		// Only these four properties are re-raised; Id, GroupId, Online and Type are not announced
		// on a model swap.
		OnPropertyChanged(nameof(IConnectorViewModel.ButtonColor));
		OnPropertyChanged(nameof(IConnectorViewModel.Enabled));
		OnPropertyChanged(nameof(IConnectorViewModel.Name));
		OnPropertyChanged(nameof(IConnectorViewModel.Number));

		if (model is INotifyPropertyChanged notify_model)
		{
			notify_model.PropertyChanged += OnModelPropertyChanged;
		}
	}

	/// <summary>
	/// Empty by default, so subclasses handle only the model changes they care about.
	/// </summary>
	protected virtual void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e) { }

	public override void HandleError(Exception ex)
	{
		Message = "Sorry, something went wrong: " + ex.Message;
		// The exception is logged with an empty message template, so the log text comes from the
		// exception itself.
		Logger.LogError(ex, "");
	}

	public override bool Equals(object? other)
	{
		if (other is null)
			return false;
		if (ReferenceEquals(this, other))
			return true;
		if (other is not BaseConnectorViewModel<TData> model)
			return false;

		// Two wrappers of different model instances with Id "a" and GroupId "g" compare equal.
		return Id == model.Id && model.GroupId == GroupId;
	}

	public bool Equals(IConnectorViewModel? obj)
	{
		if (ReferenceEquals(this, obj))
			return true;

		if (obj is not BaseConnectorViewModel<TData> model)
			return false;

		return Equals((object)model);
	}

	/// <summary>
	/// Hashing Id alone stays consistent with Equals, because equal objects share an Id; an empty
	/// or whitespace Id hashes to 0.
	/// </summary>
	public override int GetHashCode() =>
		string.IsNullOrWhiteSpace(Id) ? 0 : Id.GetHashCode();
}
