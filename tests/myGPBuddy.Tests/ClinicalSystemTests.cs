/*
 * Drives a WidgetManager test host under Mono. The constructor records two event types, copies the
 * Buddy executable into a version folder under the first exe search path, and links a
 * slash-separated path to that folder so the clinical system monitor can both find and start it.
 * Tests fake a running clinical system by starting a copy of /bin/sleep under the expected process
 * name. They find Buddy among mono processes by its command line. Dispose kills processes still
 * running from the test and removes the copied files and the link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.InterProcess;
using myGPBuddyWidgetManager.Repositories.FileSystem;
using myGPBuddyWidgetManager.State;
using Xunit;

namespace myGPBuddy.Tests
{
    /// <summary>
    /// The clinical system monitor starts Buddy (the stand-in, stubs/myGPBuddyV2) and stops it over the pipe.
    /// </summary>
    public class ClinicalSystemTests : IDisposable
    {
        /// <summary>
        /// This is the same 5 seconds as the ClinicalSystemPollFrequencySeconds default. A test
        /// that expects nothing to happen waits one full poll plus 2 seconds.
        /// </summary>
        private const int MonitorPollMilliseconds = 5000;
        /// <summary>
        /// This executable is built beside the tests and gets copied into the search path.
        /// </summary>
        private static readonly string BuddyStandIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "myGPBuddyV2.exe");

        private readonly WidgetManager _widgetManager = new();
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string _searchPath;
        private readonly string _searchPathAsStarted;
        /// <summary>
        /// Processes started by the tests, so Dispose can kill any that outlive a test.
        /// </summary>
        private readonly List<Process> _started = new();

        /// <summary>
        /// Puts the Buddy stand-in under the program's exe search path. That path is built with Windows separators:
        /// under Mono, FindFileLocation reads it as one folder name, while Process.Start reads its backslashes as
        /// folders, so a link there lets both find the same file.
        /// </summary>
        public ClinicalSystemTests()
        {
            // Recording starts before anything else runs, so events published early are already
            // captured for WaitFor and Recorded.
            _widgetManager.Record<ClinicalSystemStateChangedEvent>();
            _widgetManager.Record<SystemPropertyChangedEvent>();
            _searchPath = _widgetManager.Resolve<IFileSystemPathProvider>().GetExeSearchPaths()[0];
            _searchPathAsStarted = _searchPath.Replace('\\', '/');
            // The 2.1.0 folder sits under the backslash-named search path. The copy overwrites any
            // file already there.
            File.Copy(BuddyStandIn, Path.Combine(Directory.CreateDirectory(Path.Combine(_searchPath, "2.1.0")).FullName, "myGPBuddyV2.exe"), true);
            Directory.CreateDirectory(Path.GetDirectoryName(_searchPathAsStarted));
            // -sfn replaces an existing link rather than creating one inside it. The test waits
            // for ln to finish before going on.
            Process.Start("ln", $"-sfn \"{_searchPath}\" \"{_searchPathAsStarted}\"").WaitForExit();
        }

        public void Dispose()
        {
            // The host is disposed before processes are killed. The kill list adds any Buddy found
            // by command line, since the monitor starts Buddy itself.
            _widgetManager.Dispose();
            foreach (Process process in _started.Concat(BuddyProcesses()).Where(p => !p.HasExited))
                process.Kill();
            // File.Delete removes the symbolic link only, not the folder it points to.
            File.Delete(_searchPathAsStarted);
            Directory.Delete(Path.GetDirectoryName(_searchPathAsStarted));
            Directory.Delete(_searchPath, true);
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// AppRunner asks a named mutex whether Buddy runs: under Mono the first thread to ask keeps it, so this is
        /// the only test that starts Buddy through the clinical system.
        /// </summary>
        [Fact]
        public void EmisStartingStartsTheInstalledBuddyAndEmisEndingStopsItOverThePipe()
        {
            // The registered version is the copied file's own version, so the version lookup finds
            // the file in the search path.
            WidgetManager.SetBuddyRegistry(FileVersionInfo.GetVersionInfo(BuddyStandIn).FileVersion, (int)ClinicalSystemType.Emis);
            // The pipe server runs before start-up, so the Buddy that gets started has a pipe to
            // connect to.
            _widgetManager.StartPipeServer();
            _widgetManager.Resolve<ISystemState>().StartUp();
            _widgetManager.WaitForProperty(nameof(ISystemState.ClinicalSystemType), ClinicalSystemType.Emis);

            // A process by this name is what the monitor reports as Running.
            Process emis = StartProcessNamed("EmisWeb");
            _widgetManager.WaitFor<ClinicalSystemStateChangedEvent>(e => e.NewState == ClinicSystemState.Running);
            Process buddy = WaitForBuddy();
            Assert.False(buddy.HasExited);

            emis.Kill();
            _widgetManager.WaitFor<ClinicalSystemStateChangedEvent>(e => e.NewState == ClinicSystemState.Shutdown);
            // The started program exits when it reads STOP or when the pipe ends, so its exit
            // shows the shutdown reached it over the pipe.
            Assert.True(buddy.WaitForExit(10000));
        }

        [Fact]
        public void PipeClientReceivesHeartbeatsAndPostedMessages()
        {
            _widgetManager.StartPipeServer();
            using NamedPipeClientStream pipe = new(".", WidgetManager.PipeName, PipeDirection.In);
            pipe.Connect(5000);
            using StreamReader reader = new(pipe);

            _widgetManager.Events.Publish(new InterProcessMessagePostEvent(this, "HELLO"));

            // The test expects the posted line first, then a heartbeat line.
            Assert.Equal("HELLO", reader.ReadLine());
            Assert.Equal("HEARTBEAT", reader.ReadLine());
        }

        [Fact]
        public void PipeServerStoppedBeforeAnyClientConnectsClosesThePipe()
        {
            _widgetManager.StartPipeServer();
            // The second sleep gives the stopped server time to close the pipe. After that, no
            // server listens and Connect times out.
            Thread.Sleep(1000); // the server waits for a client
            _widgetManager.Resolve<IInterProcessCommsServer>().Stop();
            Thread.Sleep(1000);

            using NamedPipeClientStream pipe = new(".", WidgetManager.PipeName, PipeDirection.In);
            Assert.Throws<TimeoutException>(() => pipe.Connect(1000));
        }

        [Fact]
        public void ClinicalSystemTypeChangedToNullStopsTheMonitor()
        {
            WidgetManager.SetBuddyRegistry("2.1.0.42", (int)ClinicalSystemType.Emis);
            _widgetManager.Resolve<ISystemState>().StartUp();
            _widgetManager.WaitForProperty(nameof(ISystemState.ClinicalSystemType), ClinicalSystemType.Emis);

            // Publishing the property change with a null value must stop the monitor. The clinical
            // process started afterwards then produces no state change event.
            _widgetManager.Events.Publish(new SystemPropertyChangedEvent(this, nameof(ISystemState.ClinicalSystemType), null));
            StartProcessNamed("EmisWeb");
            Thread.Sleep(MonitorPollMilliseconds + 2000);

            Assert.Empty(_widgetManager.Recorded<ClinicalSystemStateChangedEvent>());
        }

        [Fact]
        public void BuddyIsStartedOnlyInTheVersionThatWasInstalled()
        {
            // No copied file has this version, so no Buddy may start within 2 seconds.
            _widgetManager.Events.Publish(new InstallCompletedEvent(this, ProductType.BuddyWidget, "9.9.9.9"));
            Thread.Sleep(2000);
            Assert.Empty(BuddyProcesses());

            _widgetManager.Events.Publish(new InstallCompletedEvent(this, ProductType.BuddyWidget, "2.1.0.42"));
            // The test expects the copied executable's file version to be 2.1.0.42. Only then does
            // this install start Buddy.
            Assert.False(WaitForBuddy().HasExited);
        }

        private Process StartProcessNamed(string name)
        {
            string program = Path.Combine(_folder, name);
            // The copy of sleep takes on the given name as its process name. It runs for 60
            // seconds unless Dispose kills it first.
            File.Copy("/bin/sleep", program);
            Process process = Process.Start(program, "60");
            _started.Add(process);
            return process;
        }

        private static Process WaitForBuddy()
        {
            // Polls up to 100 times at 100 ms, about 10 seconds.
            for (int i = 0; i < 100; i++)
            {
                Process buddy = BuddyProcesses().FirstOrDefault();
                if (buddy != null) return buddy;
                Thread.Sleep(100);
            }

            throw new TimeoutException("Buddy was not started.");
        }

        /// <summary>
        /// Mono runs a .NET program as a process named mono: Buddy's is found by its command line.
        /// </summary>
        private static Process[] BuddyProcesses()
        {
            return Process.GetProcesses().Where(p =>
            {
                // cmdline holds the process's arguments, where mono's argument names the
                // executable. Processes that exit mid-scan raise IOException and are skipped.
                try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("myGPBuddyV2.exe"); }
                catch (IOException) { return false; }
            }).ToArray();
        }
    }
}
