/*
 * Root settings screen: an observable list of settings pages and a command that opens the chosen
 * page.
 */
using SolbeZo.ViewModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace SolbeZo.Abstractions;

internal interface ISettingsRoot
{
    ObservableCollection<SettingsPageViewModel> Settings { get; }
    IAsyncRelayCommand<SettingsPageViewModel> OpenSettingsPageCommand { get; }
}
