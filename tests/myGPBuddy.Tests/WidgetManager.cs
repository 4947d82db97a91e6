/*
 * Builds the Widget Manager's real classes in a Unity container, so tests can run them and watch
 * the events they publish. The constructor registers every type and then resolves a few
 * singletons. A test calls Record for each event type before acting, then polls with WaitFor or
 * WaitForProperty until a matching event arrives. Dispose undoes what a test leaves behind in a
 * fixed order: it shuts the state down, drains the pipe server, removes the registry key,
 * installers and folders, and clears the aggregator's static subscriptions. UpdateService runs a
 * Python script as a child process and waits until its TCP port accepts connections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.InterProcess;
using myGPBuddyWidgetManager.Repositories;
using myGPBuddyWidgetManager.Repositories.Auth;
using myGPBuddyWidgetManager.Repositories.Configs;
using myGPBuddyWidgetManager.Repositories.Data;
using myGPBuddyWidgetManager.Repositories.FileSystem;
using myGPBuddyWidgetManager.ResourceProviders;
using myGPBuddyWidgetManager.Settings;
using myGPBuddyWidgetManager.State;
using myGPBuddyWidgetManager.UpdateRunners;
using talnoVik.Common;
using talnoVik.Common.Composition;
using talnoVik.Common.Desktop.Threading;
using talnoVik.Common.Desktop.Users;
using talnoVik.Common.FileIO;
using talnoVik.Common.Http;
using talnoVik.Common.Logging;
using talnoVik.Common.Timers;
using Unity;
using Unity.Lifetime;

namespace myGPBuddy.Tests
{
    /// <summary>
    /// The Widget Manager's non-WPF classes, joined in a Unity container as DependencyHelper joins them, with the
    /// global subscribers created as App.OnStartup creates them. Only IDispatchProvider is replaced, by one that
    /// runs the action at once: Mono's WindowsBase has no Dispatcher.Invoke(Action).
    /// Records the events it publishes, and removes the registry key, installers and folders that its tests leave.
    /// </summary>
    internal sealed class WidgetManager : IDisposable
    {
        /// <summary>
        /// Current-user key that SetBuddyRegistry writes and Dispose deletes with its whole tree.
        /// </summary>
        internal const string BuddyKey = @"Software\talnoVik\myGPBuddy";
        /// <summary>
        /// Dispose connects a client to this name, so it only reaches the server if the server
        /// listens under the same name.
        /// </summary>
        internal const string PipeName = "BuddyPipe_2201200900";
        /// <summary>
        /// WaitFor polls every 50 ms within this budget, which allows about 400 checks before it
        /// gives up.
        /// </summary>
        private const int WaitMilliseconds = 20000;

        /// <summary>
        /// Subscriber callbacks can add to this list while the test thread reads it, so every
        /// access takes a lock on the list itself.
        /// </summary>
        private readonly List<IPubSubEvent> _events = new();
        private readonly List<string> _installers = new();
        /// <summary>
        /// Set only after Start returns. If Start throws, Dispose does not try to stop or drain a
        /// server.
        /// </summary>
        private bool _pipeServerStarted;

        internal WidgetManager()
        {
            // RegisterSingleton gives one shared instance per container. RegisterType gives a new
            // instance on each resolve.
            Container.RegisterSingleton<IBuddyLoggerFactory, BuddyNLoggerFactory>();
            Container.RegisterSingleton<IEventAggregator, EventAggregator>();
            Container.RegisterType<IThreadingTimer, ThreadingTimer>();
            Container.RegisterSingleton<ITimerFactory, TimerFactory>();
            Container.RegisterType<IWindowsUserFactory, WindowsUserFactory>();
            Container.RegisterInstance<IDispatchProvider>(new ImmediateDispatchProvider());
            Container.RegisterSingleton<ITimeProvider, TimeProvider>();
            Container.RegisterSingleton<IIntervalCheckerFactory, IntervalCheckerFactory>();
            Container.RegisterSingleton<IAppRunner, AppRunner>();
            Container.RegisterSingleton<ITextResourceProvider, TextResourceProvider>();
            Container.RegisterSingleton<IHttpClientFactory, HttpClientFactory>();
            Container.RegisterType<ISystemInformationRepository, SystemInformationRepository>();
            Container.RegisterSingleton<IApplicationInformationHostConfiguration, ApplicationInformationHostConfiguration>();
            Container.RegisterSingleton<IBuddyAuthenticationHostConfiguration, BuddyAuthenticationHostConfiguration>();
            Container.RegisterSingleton<IApplicationInformationRepository, ApplicationInformationRepository>();
            Container.RegisterSingleton<IBuddyAuthenticationRepository, BuddyAuthenticationRepository>();
            Container.RegisterSingleton<IFileSystemPathProvider, FileSystemPathProvider>();
            Container.RegisterSingleton<IFileSystemRepository, FileSystemRepository>();
            Container.RegisterSingleton<ISystemState, SystemState>();
            Container.RegisterSingleton<IStateManager, StateManager>();
            Container.RegisterSingleton<IPackageDownloader, PackageDownloader>();
            Container.RegisterSingleton<IAppUpdater, AppUpdater>();
            Container.RegisterSingleton<IClinicalSystemMonitorFactory, ClinicalSystemMonitorFactory>();
            // Both monitors implement the same interface, so they are told apart by the name of
            // the enum member they are registered under.
            Container.RegisterType<IClinicalSystemMonitor, EmisClinicalSystemMonitor>(ClinicalSystemType.Emis.ToString());
            Container.RegisterType<IClinicalSystemMonitor, SystmOneClinicalSystemMonitor>(ClinicalSystemType.SystmOne.ToString());
            Container.RegisterSingleton<IClinicalSystemManager, ClinicalSystemManager>();
            // The container-controlled lifetime makes the two Resolve calls below return one
            // object, so both settings interfaces share one instance.
            Container.RegisterType<SettingsProvider, SettingsProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterInstance<ISettingsProvider>(Container.Resolve<SettingsProvider>());
            Container.RegisterInstance<ICommonSettingsProvider>(Container.Resolve<SettingsProvider>());
            Container.RegisterSingleton<IInterProcessCommsServer, InterProcessCommsServer>();

            // Runs after all registrations, because resolving earlier would fail on any type not
            // yet registered. The three singletons are built now so that whatever their
            // constructors set up exists before a test publishes, and later Resolve calls return
            // these same instances.
            Events = Resolve<IEventAggregator>();
            Resolve<IPackageDownloader>();
            Resolve<IAppUpdater>();
            Resolve<IAppRunner>();
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so the container exists when
        /// the registrations use it.
        /// </summary>
        internal IUnityContainer Container { get; } = new UnityContainer();

        internal IEventAggregator Events { get; }

        internal T Resolve<T>() => Container.Resolve<T>();

        /// <summary>
        /// Records each event of type T that is published from now on.
        /// </summary>
        internal void Record<T>() where T : IPubSubEvent
        {
            // Only events published after this call are seen. An event type that was never
            // recorded makes WaitFor time out.
            Events.Subscribe<T>(_events, e => { lock (_events) _events.Add(e); });
        }

        internal T[] Recorded<T>() where T : IPubSubEvent
        {
            // Returns a copy, so a caller can enumerate it while callbacks keep adding.
            lock (_events) return _events.OfType<T>().ToArray();
        }

        /// <summary>
        /// Returns the earliest matching event in publish order, including one published before the
        /// call. For example, an event published 3 s in is found within about 50 ms. If nothing
        /// matches within 20 s, it throws TimeoutException.
        /// </summary>
        internal T WaitFor<T>(Func<T, bool> match) where T : IPubSubEvent
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.ElapsedMilliseconds < WaitMilliseconds)
            {
                T found = Recorded<T>().FirstOrDefault(match);
                if (found != null) return found;
                Thread.Sleep(50);
            }

            throw new TimeoutException($"No matching {typeof(T).Name} was published.");
        }

        /// <summary>
        /// The static Equals compares boxed values by value, so a boxed true or enum member
        /// matches. Reference equality would not match them.
        /// </summary>
        internal object WaitForProperty(string propertyName, object value)
        {
            return WaitFor<myGPBuddyWidgetManager.AggregateEvents.SystemPropertyChangedEvent>(e =>
                e.PropertyName == propertyName && Equals(e.NewValue, value)).NewValue;
        }

        internal void StartPipeServer()
        {
            Resolve<IInterProcessCommsServer>().Start();
            _pipeServerStarted = true;
        }

        /// <summary>
        /// Static, so it needs no container. The test writes the values before StartUp reads the
        /// registry. CreateSubKey opens the key if it already exists. The int is stored as a DWORD.
        /// </summary>
        internal static void SetBuddyRegistry(string installedVersion, int clinicalSystemType)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(BuddyKey);
            key.SetValue("InstalledVersion", installedVersion);
            key.SetValue("ClincialRecordsSystemType", clinicalSystemType);
        }

        /// <summary>
        /// The path at which the program keeps an installer, which the test's end removes.
        /// </summary>
        internal string InstallerPath(string fileName)
        {
            // Every path asked for is recorded, even when no file is written there. File.Delete
            // does not throw for a file that is absent.
            string path = Resolve<IFileSystemPathProvider>().GetMsiPath(fileName);
            _installers.Add(path);
            return path;
        }

        internal static ApplicationVersionInfo Info(string type, string version, int build, string installerId = null)
        {
            // Info("BW", "2.1.0", 42) gives the name "BW_2.1.0_42" and the file "BW_2.1.0_42.msi".
            // The installer id is the same name unless one is passed.
            string name = $"{type}_{version}_{build}";
            return new ApplicationVersionInfoFactory
            {
                InstallerId = installerId ?? name, ProductCode = type, ProductVersion = version, BuildVersion = build, InstallerFileName = name + ".msi"
            }.Get();
        }

        public void Dispose()
        {
            // Shuts the state down first, before the key and files it may use are removed.
            Resolve<ISystemState>().ShutDown();
            if (_pipeServerStarted)
            {
                // A connected server stops at its next message: the client waits until it has closed the pipe.
                Resolve<IInterProcessCommsServer>().Stop();
                using NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.In);
                try
                {
                    // Waits at most 1000 ms to connect. ReadToEnd then blocks until the server
                    // closes its end.
                    pipe.Connect(1000);
                    new StreamReader(pipe).ReadToEnd();
                }
                catch (Exception e) when (e is IOException || e is TimeoutException)
                {
                    // no server was waiting
                }
            }

            // Passing false means a missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(BuddyKey, false);
            foreach (string installer in _installers)
                File.Delete(installer);

            // The program's installer and installer log folders, built with Windows separators: one name each under Mono.
            foreach (string folder in new[] { InstallerPath(string.Empty), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\iAlnelix\myGPBuddyWidgetManager\InstallerLogs\" })
                if (Directory.Exists(folder))
                    Directory.Delete(folder);

            // The aggregator keeps its subscriptions in a static field: the next test starts with none.
            ((System.Collections.IDictionary)typeof(EventAggregator)
                .GetField("Subscriptions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .GetValue(null)).Clear();
        }

        /// <summary>
        /// Runs each action on the calling thread before Invoke returns. The dispatcher it is given
        /// is ignored.
        /// </summary>
        private sealed class ImmediateDispatchProvider : IDispatchProvider
        {
            public void SetDispatcher(Dispatcher dispatcher)
            {
            }

            public void Invoke(Action action)
            {
                action();
            }
        }
    }

    /// <summary>
    /// The update and auth service stand-in (stubs/update_service.py), serving the installers in a temporary folder
    /// on the port the settings name.
    /// </summary>
    internal sealed class UpdateService : IDisposable
    {
        /// <summary>
        /// Passed to the script as an argument and probed by the readiness loop below.
        /// </summary>
        private const int Port = 5080;
        private readonly Process _process;

        internal UpdateService(params string[] installerNames)
        {
            // A random folder per instance keeps runs apart. Dispose deletes it recursively.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            foreach (string name in installerNames)
                File.WriteAllText(Path.Combine(Folder, name), "installer " + name);

            // python3 is looked up through PATH. The tests' constructor puts the stubs folder
            // first on PATH.
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{TestPaths.Repo("stubs", "update_service.py")}\" \"{Folder}\" {Port}")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Standard error is drained asynchronously, so the child never blocks on a full pipe
            // buffer.
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();

            // Tries up to 100 times, 100 ms apart, about 10 s in all, and returns on the first
            // connection that succeeds. After the last failure the constructor returns without
            // error.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using TcpClient client = new("127.0.0.1", Port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        internal string Folder { get; }

        public void Dispose()
        {
            // Waits for the exit before deleting the folder that the process serves.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
