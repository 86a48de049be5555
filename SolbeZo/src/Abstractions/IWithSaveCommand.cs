/*
 * Marks a view model that exposes a single asynchronous save command.
 */
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

internal interface IWithSaveCommand
{
    IAsyncRelayCommand SaveCommand { get; }
}
