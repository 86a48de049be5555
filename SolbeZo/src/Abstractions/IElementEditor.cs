/*
 * Common editor contract: async save and cancel commands and an edit flag.
 */
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

internal interface IElementEditor
{
    IAsyncRelayCommand SaveCommand { get; }
    IAsyncRelayCommand CancelCommand { get; }
    bool IsEdit { get; }
    
}
