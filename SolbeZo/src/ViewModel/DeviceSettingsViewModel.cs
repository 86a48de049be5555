/*
 * Builds the list of settings pages shown for one device and opens a chosen page by navigation.
 * InitializeAsync reads the device model, id and name from the navigation parameters. It then
 * picks one of three extension methods by device model, and each of them chains AddOrUpdateSetting
 * calls to fill the shared Settings collection. Each entry carries a route, a title and the
 * arguments that OpenSettingsPage later hands to Navigate. Id and Settings stay empty until
 * InitializeAsync has run.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;
using System.Collections.ObjectModel;
using static CommunityToolkit.Diagnostics.Guard;

namespace SolbeZo.ViewModel
{
    internal static class DeviceSettingsViewModelExtensions
    {
        /// <summary>
        /// Entries are keyed by title. The first entry whose title matches is replaced at its own
        /// index, so list order is kept; otherwise the new entry is appended. The same view model
        /// is returned so calls can be chained. For example, Inputs and Outputs share one route but
        /// stay separate entries because their titles differ.
        /// </summary>
        public static DeviceSettingsViewModel AddOrUpdateSetting(this DeviceSettingsViewModel vm, string route, string title, params (string, object)[] args)
        {
            IsNotNull(route);
            IsNotNull(title);

            var item = new SettingsPageViewModel(route, title, args);

            if (vm.Settings.Any(x => x.Title == title))
            {
                var index = vm.Settings.IndexOf(vm.Settings.First(x => x.Title == title));
                vm.Settings[index] = item;
            }
            else
            {
                vm.Settings.Add(item);
            }

            return vm;
        }

        /// <summary>
        /// The entry is added or updated only when predicate returns true. Otherwise the collection
        /// is not touched and vm is returned so the chain can continue.
        /// </summary>
        public static DeviceSettingsViewModel AddOrUpdateSetting(this DeviceSettingsViewModel vm, Func<bool> predicate, string route, string title, params (string, object)[] args)
        {
            if (predicate())
            {
                return AddOrUpdateSetting(vm, route, title, args);
            }
            else
            {
                return vm;
            }
        }

        /// <summary>
        /// Every page receives the device Id. The Video walls page also receives the whole model,
        /// and Displays receives its device model and destinations.
        /// </summary>
        public static void InitializeAstSettings(this DeviceSettingsViewModel vm, string Id, IMainViewModel model)
        {
            _ = vm.AddOrUpdateSetting("AstGroupSettings", "Group", ("Id", Id), NavParams.IsEditInstance)
                  .AddOrUpdateSetting("AstNodesSettings", "Devices", ("Id", Id), NavParams.IsEditInstance)
                  .AddOrUpdateSetting("AstVideowallSettings", "Video walls", ("Id", Id), NavParams.IsEditInstance, ("Model", model))
                  .AddOrUpdateSetting("Displays", "Displays", ("Id", Id), ("DeviceModel", model.DeviceModel), ("Destinations", model.GetDestinations), NavParams.IsEditInstance);
        }

        /// <summary>
        /// Displays is listed only when the model reports SupportsDisplays. Inputs and Outputs open
        /// the same page and are told apart by the EnumFlag node type.
        /// </summary>
        public static void MatrixSettings(this DeviceSettingsViewModel vm, string Id, IMainViewModel model)
        {
            _ = vm.AddOrUpdateSetting("MatrixConnectionSettings", "General", ("Id", Id), NavParams.IsEditInstance)
                  .AddOrUpdateSetting("MatrixConnectorsSettings", "Inputs", ("Id", Id), ("EnumFlag", eNodeType.Input), NavParams.IsEditInstance)
                  .AddOrUpdateSetting("MatrixConnectorsSettings", "Outputs", ("Id", Id), ("EnumFlag", eNodeType.Output), NavParams.IsEditInstance)
                  .AddOrUpdateSetting(() => model.SupportsDisplays, "Displays", "Displays", ("Id", Id), ("DeviceModel", model.DeviceModel), ("Destinations", model.GetDestinations), NavParams.IsEditInstance);
        }

        public static void VwSettings(this DeviceSettingsViewModel vm, string Id)
        {
            vm.AddOrUpdateSetting("VwConnection", "General", ("Id", Id), NavParams.IsEditInstance)
              .AddOrUpdateSetting("VwConnectorsSettings", "Inputs", ("Id", Id), ("EnumFlag", eNodeType.Input), NavParams.IsEditInstance)
              .AddOrUpdateSetting("VwConnectorsSettings", "Outputs", ("Id", Id), ("EnumFlag", eNodeType.Output), NavParams.IsEditInstance)
              .AddOrUpdateSetting("VideowallSettings", "Video walls", ("Id", Id), NavParams.IsEditInstance);
        }
    }

    internal sealed partial class DeviceSettingsViewModel : ViewModelBase, ISettingsRoot
    {
        private string? _id;

        /// <summary>
        /// Returns null until InitializeAsync has set _id.
        /// </summary>
        public override string Id => _id!;

        [ObservableProperty]
        private string name;

        /// <summary>
        /// Disables the generated OpenSettingsPageCommand when no page is passed.
        /// </summary>
        private bool CanOpenSettingsPage(SettingsPageViewModel viewModel) => viewModel != null;

        [RelayCommand(CanExecute = nameof(CanOpenSettingsPage))]
        private async Task OpenSettingsPage(SettingsPageViewModel vm)
            => await Navigate(vm.Route, vm.Args);

        public ObservableCollection<SettingsPageViewModel> Settings { get; } = new ObservableCollection<SettingsPageViewModel>();

        protected override ILogger Logger { get; }

        public DeviceSettingsViewModel(ILogger<DeviceSettingsViewModel> logger)
        {
            IsNotNull(logger);

            Logger = logger;
        }

        public override Task InitializeAsync(INavigationParameters parameters)
        {
            // Values come from the passed model when there is one, otherwise from the DeviceModel,
            // Id and Name parameters.
            var model = parameters.GetModel<IMainViewModel>();
            var deviceModel = model?.DeviceModel ?? parameters.GetValue<eDeviceModels>(nameof(DeviceModel));
            var id = model?.Id ?? parameters.GetValue<string>(nameof(Id));

            IsNotNull(deviceModel);
            IsNotNull(id);

            _id = id;

            Name = model?.Name ?? parameters.GetValue<string>(nameof(Name));

            // DntAst gets the AST pages, and both T-series video wall models share the video wall
            // pages. Every other model falls back to the matrix pages.
            switch (deviceModel)
            {
                case (eDeviceModels.DntAst):
                    this.InitializeAstSettings(id, model);
                    break;
                case (eDeviceModels.QscTSeriesVideowall):
                case (eDeviceModels.QscTSeriesWallDisplay):
                    this.VwSettings(id);
                    break;
                default:
                    this.MatrixSettings(id, model);
                    break;
            }
            return Task.CompletedTask;
        }
    }
}
