/*
 * Adapts any model with an id and a position into a grid button, holding the current model and a
 * name computed by the supplied function. The constructor and later updates both go through
 * UpdateFromModel, which stores the model, recomputes Name and raises change notifications for the
 * positions, Model and Id so that bound grids can move or relabel the button.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolbeZo.ViewModel;

public partial class GridButtonViewModel<T>
    : ViewModelBase<T>, IGridButtonViewModel, IUpdatable<T>
    where T : IWithId, IWithPosition, IEquatable<T>
{
    private readonly Func<T, string> _modelToName;
    [ObservableProperty] private string _name;
    private T _model;

    public override T Model => _model;

    public GridButtonViewModel(T model, Func<T, string> modelToName)
    {
        _modelToName = modelToName;
        UpdateFromModel(model);
    }

    public void UpdateFromModel(T model)
    {
        if(model.Equals(_modelToName))
            return;

        _model = model;

        Name = _modelToName(model);
        OnPropertyChanged(nameof(PositionX));
        OnPropertyChanged(nameof(PositionY));
        OnPropertyChanged(nameof(Model));
        OnPropertyChanged(nameof(Id));
    }

    public override string Id => _model.Id;
    public int PositionX => _model.PositionX;
    public int PositionY => _model.PositionY;
}
