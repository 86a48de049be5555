/*
 * Describes the video wall edit popup: a named editor with horizontal and vertical counts, stepper
 * handlers for rows and columns, and a ModifyGrid event.
 */
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

/// <summary>
/// Handlers receive two short values, x and y.
/// </summary>
internal delegate void ModifyGrid(short x, short y);

internal interface IEditVideowallPopupViewModel: IViewModelBase, IElementEditor, IWithName, IWithMessage, IWithMultipleRows
{
    string WindowTitle { get; }
    event ModifyGrid ModifyGrid;
    void OnRowStepperValueChanged(object sender, Microsoft.Maui.Controls.ValueChangedEventArgs e);
    void OnColumnStepperValueChanged(object sender, Microsoft.Maui.Controls.ValueChangedEventArgs e);
}
