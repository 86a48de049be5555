using SolbeZo.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace SolbeZo.ViewModel;

/// <summary>
///     Defines the view model for configuring a destination in a preset.
/// </summary>
internal sealed partial class PresetDestinationViewModel
    : ViewModelBase<IDestination>, IPresetDestination, IEquatable<PresetDestinationViewModel>
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="PresetDestinationViewModel" /> class.
    /// </summary>
    /// <param name="destination">The destination backing this view model.</param>
    public PresetDestinationViewModel(IDestination destination)
    {
        Destination = destination;
        SelectedSource = destination.CurrentSource;
        // Enabled starts true only when the destination already has a current source; later
        // changes to SelectedSource do not update it.
        Enabled = destination.CurrentSource != null;
    }

    /// <summary>
    ///     Gets the destination backing this view model.
    /// </summary>
    public IDestination Destination { get; private set; }

    /// <summary>
    ///     Gets the destination name.
    /// </summary>
    public string Name => Destination.Name;

    /// <summary>
    ///     Gets the destination ID.
    /// </summary>
    public override string? Id => Destination.Id;

    /// <summary>
    ///     Gets the <see cref="ILogger" /> for this instance.
    /// </summary>
    protected override ILogger Logger { get; }

    /// <summary>
    ///     Gets the <see cref="IDestination" /> wrapped by this instance.
    /// </summary>
    public override IDestination Model
        => Destination;

    /// <summary>
    ///     Gets or sets a flag indicating that the destination is enabled.
    /// </summary>
    [ObservableProperty]
    private bool enabled;

    /// <summary>
    ///     Gets or sets the selected source.
    /// </summary>
    [ObservableProperty]
    private ISource? selectedSource;

    /// <summary>
    ///     Sets the selected source.
    /// </summary>
    /// <param name="source">The selected source.</param>
    /// <returns>A <see cref="Task" /> that represents the operation.</returns>
    [RelayCommand]
    internal Task SelectSource(ISource? source)
    {
        // Setting SelectedSource goes through the generated property, so change notification fires
        // only when the value actually differs.
        SelectedSource = source;

        // The command is asynchronous in signature only; the work completes synchronously.
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Determine if the destination is equal to the specified object by comparing the destination ID values.
    /// </summary>
    /// <param name="other">The <c>PresetDestinationViewModel</c> object to compare.</param>
    /// <returns><c>True</c> if the destination represent the same destination.</returns>
    public bool Equals(PresetDestinationViewModel? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Equality is by destination ID alone, so two view models wrapping different destination
        // objects with the same ID compare equal. Two null IDs are also equal, which matches
        // GetHashCode returning 0 for a null ID.
        return Id == other.Id;
    }

    /// <summary>
    ///     Determine if the destination is equal to the specified object by comparing the destination ID values.
    /// </summary>
    /// <param name="obj">The <c>IPresetDestination</c> object to compare.</param>
    /// <returns><c>True</c> if the destination represent the same destination.</returns>
    public bool Equals(IPresetDestination? obj)
    {
        // A reference match returns true without a type or ID check.
        if (!ReferenceEquals(this, obj))
        {
            // Only another PresetDestinationViewModel can be equal; any other IPresetDestination
            // implementation returns false even when its ID matches.
            var item = obj as PresetDestinationViewModel;
            if (item is null || !Equals(item))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
        => Id == null ? 0 : Id.GetHashCode();
}
