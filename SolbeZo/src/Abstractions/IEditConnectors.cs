/*
 * Describes a connector-editing page: a title, a list of connector editors, and async commands to
 * edit colors, save and update the view.
 */
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface IEditConnectors
{
    IAsyncRelayCommand<object> EditColorCommand { get; }
    IAsyncRelayCommand SaveCommand { get; }
    IAsyncRelayCommand<bool> UpdateViewCommand { get; }
    TrulyObservableCollection<IConnectorEditorViewModel> Connectors { get; }
    string PageTitle { get; }

}
