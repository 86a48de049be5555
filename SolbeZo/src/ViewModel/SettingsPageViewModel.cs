namespace SolbeZo.ViewModel;

/// <summary>
/// One entry of a device's settings list: its title, and the route it opens with its parameters.
/// </summary>
internal sealed record SettingsPageViewModel(string Route, string Title, (string, object)[] Args);
