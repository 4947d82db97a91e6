/*
 * Builds one Unity container, once, in the static constructor, and hands that same instance to
 * every caller. Most registrations are singletons. Timers, Windows user factories, system
 * information repositories and clinical system monitors use RegisterType without a lifetime
 * manager, so each resolve makes a new object. Group order matters: ISettingsProvider is first
 * mapped in ConfigureBuddyWidgetManager and later replaced by an instance registration, which wins
 * because it runs afterwards. CreateGlobalSingletonSubscribers is called by App once the
 * dispatcher is set.
 */
using talnoVik.Common;
using talnoVik.Common.Composition;
using talnoVik.Common.Desktop.Threading;
using talnoVik.Common.Desktop.Users;
using talnoVik.Common.FileIO;
using talnoVik.Common.Http;
using talnoVik.Common.Logging;
using talnoVik.Common.Timers;
using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.InterProcess;
using myGPBuddyWidgetManager.Repositories;
using myGPBuddyWidgetManager.Repositories.Auth;
using myGPBuddyWidgetManager.Repositories.Configs;
using myGPBuddyWidgetManager.Repositories.FileSystem;
using myGPBuddyWidgetManager.ResourceProviders;
using myGPBuddyWidgetManager.Settings;
using myGPBuddyWidgetManager.State;
using myGPBuddyWidgetManager.UpdateRunners;
using myGPBuddyWidgetManager.ViewModels;
using myGPBuddyWidgetManager.Views;
using Unity;
using Unity.Lifetime;

namespace myGPBuddyWidgetManager
{
    internal static class DependencyHelper
    {
        /// <summary>
        /// Assigned only in the static constructor; every resolve through it shares the same
        /// singleton cache.
        /// </summary>
        private static readonly IUnityContainer Container;

        /// <summary>
        /// The runtime runs this once, on first use of the class.
        /// ConfigureSettingsProvidersAsASingleton must stay after ConfigureBuddyWidgetManager, or
        /// the plain ISettingsProvider mapping would overwrite the instance registration.
        /// </summary>
        static DependencyHelper()
        {
            Container = new UnityContainer();

            ConfigureCommon();
            ConfigureDesktopCommon();
            ConfigureViews();
            ConfigureViewModels();
            ConfigureRepositories();
            ConfigureBuddyWidgetManager();
            ConfigureClinicalRecordSystemManagement();
            ConfigureSettingsProvidersAsASingleton();
            ConfigureInterProcessComms();
        }

        /// <summary>
        /// Returns the same container every time, so singletons resolved here and by injected
        /// classes are the same objects.
        /// </summary>
        internal static IUnityContainer GetConfiguredContainer()
        {
            return Container;
        }

        private static void ConfigureViews()
        {
            // Registered as a singleton, so MainWindowManager gets this same window back each time
            // it resolves IMainWindow, even after clearing its own reference.
            Container.RegisterSingleton<IMainWindow, MainWindow>();
        }

        private static void ConfigureViewModels()
        {
            Container.RegisterSingleton<IMainWindowViewModel, MainWindowViewModel>();
        }

        private static void ConfigureCommon()
        {
            Container.RegisterSingleton<IBuddyLoggerFactory, BuddyNLoggerFactory>();
            Container.RegisterSingleton<IEventAggregator, EventAggregator>();
            // No lifetime manager means a new timer on every resolve, so consumers never share one
            // timer.
            Container.RegisterType<IThreadingTimer, ThreadingTimer>();
            Container.RegisterSingleton<ITimerFactory, TimerFactory>();
            Container.RegisterType<IWindowsUserFactory, WindowsUserFactory>();
            Container.RegisterSingleton<IDispatchProvider, DispatchProvider>();
            Container.RegisterSingleton<ITimeProvider, TimeProvider>();
            Container.RegisterSingleton<IIntervalCheckerFactory, IntervalCheckerFactory>();

            Container.RegisterSingleton<IAppRunner, AppRunner>();
        }

        private static void ConfigureDesktopCommon()
        {
            Container.RegisterSingleton<IResourceProvider, ResourceProvider>();
            Container.RegisterSingleton<IIconResourceProvider, IconResourceProvider>();
            Container.RegisterSingleton<ITextResourceProvider, TextResourceProvider>();
        }

        private static void ConfigureBuddyWidgetManager()
        {
            Container.RegisterSingleton<ISystemState, SystemState>();
            Container.RegisterSingleton<IStateManager, StateManager>();
            Container.RegisterSingleton<ISettingsProvider, SettingsProvider>();
            Container.RegisterSingleton<ISystemTrayManager, SystemTrayManager>();
            Container.RegisterSingleton<IMainWindowManager, MainWindowManager>();
            Container.RegisterSingleton<IPackageDownloader, PackageDownloader>();
            Container.RegisterSingleton<IAppUpdater, AppUpdater>();
        }

        private static void ConfigureRepositories()
        {
            Container.RegisterSingleton<IHttpClientFactory, HttpClientFactory>();
            Container.RegisterType<ISystemInformationRepository, SystemInformationRepository>();
            Container.RegisterSingleton<IApplicationInformationHostConfiguration, ApplicationInformationHostConfiguration>();
            Container.RegisterSingleton<IBuddyAuthenticationHostConfiguration, BuddyAuthenticationHostConfiguration>();
            Container.RegisterSingleton<IApplicationInformationRepository, ApplicationInformationRepository>();
            Container.RegisterSingleton<IBuddyAuthenticationRepository, BuddyAuthenticationRepository>();

            Container.RegisterSingleton<IFileSystemPathProvider, FileSystemPathProvider>();
            Container.RegisterSingleton<IFileSystemRepository, FileSystemRepository>();
        }

        private static void ConfigureSettingsProvidersAsASingleton()
        {
            // ContainerControlledLifetimeManager makes the concrete SettingsProvider a container
            // singleton, so the two Resolve calls below return the same object.
            Container.RegisterType<SettingsProvider, SettingsProvider>(new ContainerControlledLifetimeManager());

            // Registering the resolved object as an instance binds ISettingsProvider and
            // ICommonSettingsProvider to that one shared SettingsProvider.
            Container.RegisterInstance<ISettingsProvider>(Container.Resolve<SettingsProvider>());
            Container.RegisterInstance<ICommonSettingsProvider>(Container.Resolve<SettingsProvider>());
        }

        private static void ConfigureClinicalRecordSystemManagement()
        {
            Container.RegisterSingleton<IClinicalSystemMonitorFactory, ClinicalSystemMonitorFactory>();
            // Named registrations keyed by the enum's ToString. For example, resolving
            // IClinicalSystemMonitor with the name ClinicalSystemType.Emis.ToString() yields a new
            // EmisClinicalSystemMonitor each time.
            Container.RegisterType<IClinicalSystemMonitor, EmisClinicalSystemMonitor>(ClinicalSystemType.Emis.ToString());
            Container.RegisterType<IClinicalSystemMonitor, SystmOneClinicalSystemMonitor>(ClinicalSystemType.SystmOne.ToString());
            Container.RegisterSingleton<IClinicalSystemManager, ClinicalSystemManager>();
        }

        private static void ConfigureInterProcessComms()
        {
            Container.RegisterSingleton<IInterProcessCommsServer, InterProcessCommsServer>();
        }

        /// <summary>
        /// Each Resolve creates the singleton and caches it in the container. The results are
        /// discarded because only creation is needed.
        /// </summary>
        internal static void CreateGlobalSingletonSubscribers()
        {
            Container.Resolve<IPackageDownloader>();
            Container.Resolve<IAppUpdater>();
            Container.Resolve<IAppRunner>();
        }
    }
}
