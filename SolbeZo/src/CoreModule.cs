/*
 * A Prism module whose type registration calls the InstallCore and then the RegisterRoutes
 * extensions on the registry; its initialization does nothing.
 */
using SolbeZo.Extensions;
using Prism.Ioc;
using Prism.Modularity;

namespace SolbeZo {
    public class CoreModule : IModule {
        public void RegisterTypes(IContainerRegistry containerRegistry) {
            containerRegistry.InstallCore();
            containerRegistry.RegisterRoutes();
        }

        public void OnInitialized(IContainerProvider containerProvider) { }
    }
}
