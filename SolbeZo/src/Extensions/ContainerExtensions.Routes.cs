/*
 * Maps each route name in NavRoutes to a page, and usually a view model, so Prism can build them
 * when that route is navigated to. Several pages are shared between routes, and the route name
 * alone decides which view model gets attached, so adding a route means choosing an existing or
 * new page and pairing it here.
 */
using SolbeZo.ViewModel;
using SolbeZo.ViewModel.AST.Settings;
using SolbeZo.ViewModel.MatrixMixer.Settings;
using SolbeZo.View;
using SolbeZo.View.AST.Settings;
using SolbeZo.ViewModel.MatrixMixer;
using SolbeZo.ViewModel.VideoWall;
using SolbeZo.ViewModel.VideoWall.Settings;
using SolbeZo.View.VideoWall;
using SolbeZo.View.VideoWall.Settings;
using SolbeZo.Data.VideoWall;
using SolbeZo.Data.AST;
using SolbeZo.View.MatrixMixer;
using SolbeZo.ViewModel.AST.Settings.Manage;
using Prism.Ioc;
using Prism.Services;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.SQLiteStore;
using Prism.Navigation;

#nullable enable
namespace SolbeZo.Extensions
{
     static partial class ContainerExtensions
    {
        /// <summary>
        /// SplashPage serves both Splash and WindowsFix with different view models.
        /// </summary>
        internal static void RegisterRoutes(this IContainerRegistry provider)
        {
            // The navigation page and MainView are registered without an explicit view model type.
            provider.RegisterForNavigation<Prism.Controls.PrismNavigationPage>(NavRoutes.NavigationPage);
            provider.RegisterForNavigation<SplashPage, SplashViewModel>(NavRoutes.Splash);
            provider.RegisterForNavigation<SplashPage, WindowsFix>(NavRoutes.WindowsFix);

            provider.RegisterForNavigation<LoginPage, LoginViewModel>(NavRoutes.Login);
            provider.RegisterForNavigation<AvailableDevicesView, AvailableDevicesViewModel>(NavRoutes.Devices);
            provider.RegisterForNavigation<MainView>(NavRoutes.Device);
            provider.RegisterForNavigation<GenericDeviceSettingsPage, DeviceSettingsViewModel>(NavRoutes.DeviceSettings);
            provider.RegisterForNavigation<PinCodePage, EnterPinCodeViewModel>(NavRoutes.EnterPincode);
            provider.RegisterForNavigation<SelectModel, SelectModelViewModel>(NavRoutes.SelectModel);
            provider.RegisterForNavigation<ShortcutSettings, ShortcutSettingsViewModel>(NavRoutes.Shortcuts);
            
            // AddPreset backs three preset routes; the matrix route pairs it with the MatrixMixer
            // PresetViewModel over RoutingPreset records.
            provider.RegisterForNavigation<AddPreset, ViewModel.MatrixMixer.PresetViewModel<PresetDestinationViewModel, Data.RoutingPreset>>(NavRoutes.MatrixPreset);
            // The AST and videowall routes close the same VideoWall PresetViewModel over different
            // records: AST uses Preset, Videowall, NodeVideowallParameters and node and videowall
            // pair types, while the next route uses VwRoutingPreset, VwGroups, VwParameters and
            // connector and group pair types.
            provider.RegisterForNavigation<AddPreset, ViewModel.VideoWall.PresetViewModel<PresetDestinationViewModel, Data.AST.Preset, SimpleVideowallViewModel<Data.AST.Videowall, NodeVideowallParameters>, Data.AST.Videowall, NodeVideowallParameters, NodePresetPair, VideowallPresetPair>>(NavRoutes.AstPreset);
            provider.RegisterForNavigation<AddPreset, ViewModel.VideoWall.PresetViewModel<PresetDestinationViewModel, VwRoutingPreset, SimpleVideowallViewModel<VwGroups, VwParameters>, VwGroups, VwParameters, VwConnectorPresetPair, VwGroupPresetPair>>(NavRoutes.VwPreset);
            provider.RegisterForNavigation<AddDisplayView, AddOrEditDisplayViewModel>(NavRoutes.AddDisplay);
            
            provider.RegisterForNavigation<NodesSettingsPage, NodeSettingsViewModel>(NavRoutes.AstNodesSettings);
            provider.RegisterForNavigation<NodeSettingsPopup, ViewModel.AST.Settings.NodeSettingsPopupViewModel>(NavRoutes.AstNodePopupSettings);
            provider.RegisterForNavigation<GroupSettingsPage, GroupSettingsPageViewModel>(NavRoutes.AstGroupSettings);
            provider.RegisterForNavigation<EditVideowallPopup, AstEditVideowallPopupViewModel>(NavRoutes.AstVideowallNodeSettings);
            // GroupsSettingsPage is shared with the VideowallSettings route, which pairs it with
            // GroupsViewModel instead.
            provider.RegisterForNavigation<GroupsSettingsPage, ViewModel.AST.Settings.GroupsSettingsViewModel>(NavRoutes.AstVideowallSettings);
            provider.RegisterForNavigation<EditVideowallEndpointView, EditVideowallEndpointViewModel>(NavRoutes.AstVideowallEndpointSettings);

            provider.RegisterForNavigation<ConnectionSettingsPage, ViewModel.MatrixMixer.Settings.ConnectionSettingsViewModel>(NavRoutes.MatrixConnectionSettings);
            // EditConnectorsView is reused for videowall connectors with the VideoWall Connectors
            // view model.
            provider.RegisterForNavigation<EditConnectorsView, ViewModel.MatrixMixer.Settings.Connectors>(NavRoutes.MatrixConnectorsSettings);

            provider.RegisterForNavigation<VideoWallSettings, ViewModel.VideoWall.Settings.Connection>(NavRoutes.VwConnection);
            provider.RegisterForNavigation<EditConnectorsView, ViewModel.VideoWall.Settings.Connectors>(NavRoutes.VwConnectorsSettings);
            provider.RegisterForNavigation<GroupsSettingsPage, GroupsViewModel>(NavRoutes.VideowallSettings);
            provider.RegisterForNavigation<EditVideoWallPopup, VwEditVideowallPopupViewModel>(NavRoutes.EditVideowallModal);
            provider.RegisterForNavigation<DisplaysSettingsView, DisplaysSettingsViewModel>(NavRoutes.Displays);
            provider.RegisterForNavigation<ColorPickerView, ColorPickerViewModel>(NavRoutes.ColorPicker);
        }
    }
}
