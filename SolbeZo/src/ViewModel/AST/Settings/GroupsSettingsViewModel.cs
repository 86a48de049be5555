using System;
using SolbeZo.Abstractions;
using SolbeZo.Data.AST;

namespace SolbeZo.ViewModel.AST.Settings;

/// <summary>
/// View Model for editing groups. Inherits from <see cref="VideoWallSettingsViewModelBase{TMain, TVideowall}"/>
/// </summary>
internal sealed class GroupsSettingsViewModel : VideoWallSettingsViewModelBase<AstMainViewModel, Videowall> {
    /// <summary>
    /// Relative route that climbs four levels from this page and lands on the Device page, so it
    /// depends on how deep this page sits in the navigation tree.
    /// </summary>
    private const string _nextUrl = "../../../../Device";

    /// <summary>
    /// Hardcoded method to return the <see cref="AstMainViewModel.VwRouteDelegate"/>
    /// </summary>
    private static RouteDelegate<ISource, IVwDestination> _getRoute(AstMainViewModel model)
        => model.VwRouteDelegate;
    /// <summary>
    /// Passes the static delegate getter so the base class resolves routing from the main view
    /// model.
    /// </summary>
    public GroupsSettingsViewModel(ICloudTable<Videowall> videowallData, Lazy<IAvailableDevices> availableDevices)
        : base("AstVideowallNodeSettings", _getRoute, videowallData, availableDevices) { }

    /// <summary>
    /// The destination after this page has been checked out
    /// </summary>
    protected override string NextUrl => _nextUrl;
}
