using SolbeZo.Abstractions;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.ViewModel.AST.Settings;

/// <summary>
/// Additional properties to the <seealso cref="NodeSettingsPopupViewModel"/> class when using devices that establish their connection through a node
/// </summary>
internal interface INodeSettingsPopupViewModel : IWithNameSetter, IWithName, IWithOnline, IWithBusy, IWithId, IWithMessage
{
    IAsyncRelayCommand SaveCommand { get; }
    IAsyncRelayCommand CancelCommand { get; }
    bool IsEdit { set; get; }
    /// <summary>
    /// Connection details for the node: host, login and port.
    /// </summary>
    string Hostname { set; get; }
    string Username { set; get; }
    string Password { set; get; }
    /// <summary>
    /// ushort keeps the port within 0 to 65535.
    /// </summary>
    ushort Port { set; get; }
}
