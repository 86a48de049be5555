using System.Windows.Input;
using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;

namespace SolbeZo.View;

/// <summary>
/// Editor of a cascade output: name and enable flag like the other connector editors, plus mirror
/// and rotation pickers whose choices go to the page's commands with the row's connector.
/// </summary>
public partial class EditVwDestinationConnector : ContentView
{
    public static readonly BindableProperty SetMirrorModeCommandProperty = BindableProperty.Create(nameof(SetMirrorModeCommand), typeof(ICommand), typeof(EditVwDestinationConnector));
    public static readonly BindableProperty SetRotationModeCommandProperty = BindableProperty.Create(nameof(SetRotationModeCommand), typeof(ICommand), typeof(EditVwDestinationConnector));

    public ICommand SetMirrorModeCommand { get => (ICommand)GetValue(SetMirrorModeCommandProperty); set => SetValue(SetMirrorModeCommandProperty, value); }
    public ICommand SetRotationModeCommand { get => (ICommand)GetValue(SetRotationModeCommandProperty); set => SetValue(SetRotationModeCommandProperty, value); }

    public EditVwDestinationConnector()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The picker follows the row's MirrorMode; only a pick that differs from it is sent.
    /// </summary>
    private void OnMirrorChanged(object sender, EventArgs e)
    {
        if (BindingContext is not IConnectorEditorViewModel editor || editor.MirrorMode == MirrorPicker.SelectedItem)
            return;
        editor.MirrorMode = MirrorPicker.SelectedItem;
        Send(SetMirrorModeCommand, MirrorPicker.SelectedItem);
    }

    private void OnRotationChanged(object sender, EventArgs e) => Send(SetRotationModeCommand, RotationPicker.SelectedItem);

    private void Send<T>(ICommand command, T arg)
    {
        if (BindingContext is not IViewModelBase<VwConnector> { Model: { } connector })
            return;
        var action = new VwConnectorAction<T>(connector, arg);
        if (command?.CanExecute(action) == true)
            command.Execute(action);
    }
}
