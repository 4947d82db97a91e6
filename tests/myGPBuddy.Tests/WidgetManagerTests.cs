/*
 * Runs the Widget Manager's real classes end to end. xUnit builds a new instance of this class for
 * each test, so each test gets a fresh container and subscriptions, and Dispose cleans up after
 * it. The constructor puts the stubs folder first on PATH and starts recording every event type
 * the tests inspect. Each test acts either by calling StartUp on the system state or by publishing
 * events directly. It then waits for the resulting events before asserting on state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories.Auth;
using myGPBuddyWidgetManager.State;
using Xunit;

namespace myGPBuddy.Tests
{
    public class WidgetManagerTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the manager exists when
        /// Record is called.
        /// </summary>
        private readonly WidgetManager _widgetManager = new();

        public WidgetManagerTests()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            string stubs = TestPaths.Repo("stubs");
            // PATH is process-wide and outlives each test, so the check stops the stubs folder
            // being prepended again every time.
            if (!path.StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);

            // Recording starts before any test acts, so no event is missed.
            _widgetManager.Record<SystemPropertyChangedEvent>();
            _widgetManager.Record<NewApplicationVersionAvailableEvent>();
            _widgetManager.Record<NewApplicationVersionReadyEvent>();
            _widgetManager.Record<ExpectedInstallerMissingEvent>();
            _widgetManager.Record<InstallStartingEvent>();
            _widgetManager.Record<InstallCompletedEvent>();
            _widgetManager.Record<InstallFailedEvent>();
            _widgetManager.Record<ShutDownRequestEvent>();
        }

        public void Dispose()
        {
            _widgetManager.Dispose();
        }

        [Fact]
        public void StartUpTickTakesInstalledVersionClinicalSystemAndAdminFlagWithNoServiceListening()
        {
            // Written before StartUp, which reads it. No UpdateService runs in this test, so
            // IsAuthServiceOk must stay false.
            WidgetManager.SetBuddyRegistry("1.0.0", (int)ClinicalSystemType.Emis);
            ISystemState state = _widgetManager.Resolve<ISystemState>();

            state.StartUp();

            // Waits for each change to be published first, so the asserts below see settled state.
            _widgetManager.WaitForProperty(nameof(ISystemState.InstalledWidgetVersion), "1.0.0");
            _widgetManager.WaitForProperty(nameof(ISystemState.ClinicalSystemType), ClinicalSystemType.Emis);
            _widgetManager.WaitForProperty(nameof(ISystemState.IsAdminUser), true);
            Assert.Equal("1.0.0", state.InstalledWidgetVersion);
            Assert.Equal(ClinicalSystemType.Emis, state.ClinicalSystemType);
            Assert.True(state.IsAdminUser);
            Assert.False(state.IsAuthServiceOk);
        }

        [Fact]
        public async Task AuthServiceHealthEnablesTheServiceOnlyWhenItAnswersUp()
        {
            // Nothing listens yet, so the repository reports the service as inaccessible. The
            // service is started only after that check.
            Assert.False(await _widgetManager.Resolve<IBuddyAuthenticationRepository>().IsAccessibleAsync());

            using UpdateService service = new();
            _widgetManager.Resolve<ISystemState>().StartUp();

            _widgetManager.WaitForProperty(nameof(ISystemState.IsAuthServiceOk), true);
            Assert.True(_widgetManager.Resolve<ISystemState>().IsAuthServiceOk);
        }

        [Fact]
        public void NewestBuddyAndWidgetManagerVersionsAreFoundAndTheirInstallersCached()
        {
            using UpdateService service = new("BW_2.0.0_41.msi", "BW_2.1.0_42.msi", "BWM_3.0.0_7.msi", "BWM_2.9.0_6.msi");
            // Registers the cache paths so Dispose removes the downloaded files.
            string buddyMsi = _widgetManager.InstallerPath("BW_2.1.0_42.msi");
            string bwmMsi = _widgetManager.InstallerPath("BWM_3.0.0_7.msi");
            ISystemState state = _widgetManager.Resolve<ISystemState>();

            state.StartUp();

            _widgetManager.WaitFor<NewApplicationVersionReadyEvent>(e => e.AppInfo.InstallerId == "BW_2.1.0_42");
            _widgetManager.WaitFor<NewApplicationVersionReadyEvent>(e => e.AppInfo.InstallerId == "BWM_3.0.0_7");
            Assert.Equal(42, state.AvailableWidgetInfo.Value.BuildSequenceTag);
            Assert.Equal(ProductType.BuddyWidgetManager, state.AvailableBwmInfo.Value.ProductType);
            Assert.Equal("3.0.0", state.AvailableBwmInfo.Value.ProductVersion);
            // Exactly one available event per product, so the older versions were not reported.
            Assert.Equal(2, _widgetManager.Recorded<NewApplicationVersionAvailableEvent>().Length);
            // Same content as the served file shows the cached copy came from the service.
            Assert.Equal(File.ReadAllText(Path.Combine(service.Folder, "BW_2.1.0_42.msi")), File.ReadAllText(buddyMsi));
            Assert.Equal(File.ReadAllText(Path.Combine(service.Folder, "BWM_3.0.0_7.msi")), File.ReadAllText(bwmMsi));
        }

        [Fact]
        public void RunningWidgetManagerVersionIsNotReportedAsNew()
        {
            // Naming the BWM installer with the assembly's own version makes the offered version
            // equal the running one.
            string runningVersion = typeof(StateManager).Assembly.GetName().Version.ToString();
            using UpdateService service = new("BW_2.1.0_42.msi", $"BWM_{runningVersion}_7.msi");
            _widgetManager.InstallerPath("BW_2.1.0_42.msi");
            ISystemState state = _widgetManager.Resolve<ISystemState>();

            state.StartUp();

            // The BW ready event marks that the check has run, so AvailableBwmInfo can then be
            // asserted null.
            _widgetManager.WaitFor<NewApplicationVersionReadyEvent>(e => e.AppInfo.InstallerId == "BW_2.1.0_42");
            Assert.Null(state.AvailableBwmInfo);
        }

        [Fact]
        public void InstallerTheServiceCannotSendIsReportedMissing()
        {
            using UpdateService service = new();
            ApplicationVersionInfo info = WidgetManager.Info("BW", "2.2.0", 43);
            _widgetManager.InstallerPath(info.InstallerFileName);

            // Publishes directly instead of going through StartUp, so only the download path runs.
            _widgetManager.Events.Publish(new NewApplicationVersionAvailableEvent(this, info));

            _widgetManager.WaitFor<ExpectedInstallerMissingEvent>(e => e.AppInfo.InstallerId == info.InstallerId);
            Assert.Empty(_widgetManager.Recorded<NewApplicationVersionReadyEvent>());
        }

        [Fact]
        public void BuddyInstallRunsWindowsInstallerAndStateGoesRunningReloadingThenIdle()
        {
            ApplicationVersionInfo info = WidgetManager.Info("BW", "2.1.0", 42);
            // Writes a file at the cache path so the install finds its package.
            File.WriteAllText(_widgetManager.InstallerPath(info.InstallerFileName), "installer");
            _widgetManager.Resolve<ISystemState>();

            _widgetManager.Events.Publish(new UpdateAppRequestEvent(this, info));
            // The second request arrives while the first install runs. The single
            // InstallStartingEvent asserted below shows it did not start a second install.
            _widgetManager.Events.Publish(new UpdateAppRequestEvent(this, info)); // while the first installer runs

            _widgetManager.WaitFor<InstallCompletedEvent>(e => e.ProductType == ProductType.BuddyWidget && e.Version == "2.1.0");
            _widgetManager.WaitForProperty(nameof(ISystemState.InstallRunnerState), InstallRunnerState.Idle);
            Assert.Single(_widgetManager.Recorded<InstallStartingEvent>());
            // States in publish order. The list holds only changes, so an unchanged value adds no
            // entry.
            Assert.Equal(new object[] { InstallRunnerState.Running, InstallRunnerState.Reloading, InstallRunnerState.Idle }, InstallRunnerStates());
        }

        [Fact]
        public void BuddyInstallOfAMissingPackageFailsAndCanBeTriedAgain()
        {
            ApplicationVersionInfo info = WidgetManager.Info("BW", "2.1.0", 42);
            // The path is registered for cleanup but no file is written, so the install fails.
            _widgetManager.InstallerPath(info.InstallerFileName);
            ISystemState state = _widgetManager.Resolve<ISystemState>();

            _widgetManager.Events.Publish(new UpdateAppRequestEvent(this, info));

            _widgetManager.WaitFor<InstallFailedEvent>(e => e.ProductType == ProductType.BuddyWidget);
            Assert.Equal(new object[] { InstallRunnerState.Running, InstallRunnerState.LastInstallFailed }, InstallRunnerStates());
            Assert.Equal(InstallRunnerState.LastInstallFailed, state.InstallRunnerState);
            Assert.Empty(_widgetManager.Recorded<InstallCompletedEvent>());

            // Writing the file and publishing again must succeed, which shows LastInstallFailed
            // does not block a retry.
            File.WriteAllText(_widgetManager.InstallerPath(info.InstallerFileName), "installer");
            _widgetManager.Events.Publish(new UpdateAppRequestEvent(this, info));
            _widgetManager.WaitFor<InstallCompletedEvent>(e => e.ProductType == ProductType.BuddyWidget);
        }

        [Fact]
        public void FailedWidgetManagerInstallIsShownAsFailed()
        {
            ISystemState state = _widgetManager.Resolve<ISystemState>();

            // No installer runs here. The assert follows with no wait, so it holds only if the
            // state handles these events before Publish returns.
            _widgetManager.Events.Publish(new InstallStartingEvent(this, ProductType.BuddyWidgetManager));
            _widgetManager.Events.Publish(new InstallFailedEvent(this, ProductType.BuddyWidgetManager, "3.0.0"));

            Assert.Equal(InstallRunnerState.LastInstallFailed, state.InstallRunnerState);
        }

        [Fact]
        public void WidgetManagerInstallAsksForShutDown()
        {
            ApplicationVersionInfo info = WidgetManager.Info("BWM", "3.0.0", 7);
            File.WriteAllText(_widgetManager.InstallerPath(info.InstallerFileName), "installer");

            _widgetManager.Events.Publish(new UpdateAppRequestEvent(this, info));

            // Any ShutDownRequestEvent satisfies the wait.
            _widgetManager.WaitFor<ShutDownRequestEvent>(_ => true);
            Assert.Equal(ProductType.BuddyWidgetManager, _widgetManager.Recorded<InstallStartingEvent>().Single().ProductType);
        }

        /// <summary>
        /// Returns each InstallRunnerState value in the order its change was published.
        /// </summary>
        private object[] InstallRunnerStates()
        {
            return _widgetManager.Recorded<SystemPropertyChangedEvent>()
                .Where(e => e.PropertyName == nameof(ISystemState.InstallRunnerState))
                .Select(e => e.NewValue)
                .ToArray();
        }
    }
}
