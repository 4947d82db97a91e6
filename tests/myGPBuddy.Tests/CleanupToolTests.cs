/*
 * Runs the built cleanup tool under Mono as a child process, with HOME, PATH and the working
 * folder pointed at a fresh temporary folder. Each test seeds files and Mono registry keys there,
 * then checks what a menu option or command file removed and what it left alone. Most tests pass
 * the option as an argument and read the whole output. The menu test runs the tool inside a
 * pseudo-terminal started by script and types keys while a reader thread collects output.
 * Machine-wide folders that a test created are removed afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Xunit;

namespace myGPBuddy.Tests
{
    /// <summary>
    /// Runs the built cleanup tool under Mono, as its users run it, with HOME pointed at a temporary folder.
    /// Mono runs the tool as an administrator here (root), so the Widget Manager's settings are taken from HKLM.
    /// </summary>
    public class CleanupToolTests : IDisposable
    {
        /// <summary>
        /// Mono keeps HKLM as folders under this path. CreateRegistryKey lowercases key paths, so
        /// SOFTWARE\WOW6432Node lands in MachineWowFolder.
        /// </summary>
        private const string MachineStore = "/etc/mono/registry/LocalMachine";
        private static readonly string MachineWowFolder = Path.Combine(MachineStore, "software", "wow6432node");

        /// <summary>
        /// The tool is expected beside the test assembly.
        /// </summary>
        private static readonly string ToolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "myGPBuddyCleanupTool.exe");
        /// <summary>
        /// This folder lies outside HOME, so the tool shares it with the whole machine and Dispose
        /// must clean it up itself.
        /// </summary>
        private static readonly string CacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talnovik");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty home folder.
        /// </summary>
        private readonly string _home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// These flags are read at construction, before the test creates anything, so Dispose
        /// deletes these machine-wide folders only if this run created them.
        /// </summary>
        private readonly bool _hadMachineWowKey = Directory.Exists(MachineWowFolder);
        private readonly bool _hadCacheFolder = Directory.Exists(CacheFolder);

        /// <summary>
        /// This is where Mono keeps HKCU once HOME points at _home.
        /// </summary>
        private string UserStore => Path.Combine(_home, ".mono", "registry", "CurrentUser");
        /// <summary>
        /// With XDG_DATA_HOME removed in GetStartInfo, the tool's LocalApplicationData resolves to
        /// this folder.
        /// </summary>
        private string LocalAppData => Path.Combine(_home, ".local", "share");
        private string BuddyFolder => Path.Combine(LocalAppData, "talnovik", "myGPBuddy");
        private string BwmFolder => Path.Combine(LocalAppData, "talnovik", "myGPBuddyWidgetManager");

        public void Dispose()
        {
            // The delete is recursive; an immutable file left inside would make it fail, which is
            // why the locked-file test clears the flag in a finally block.
            Directory.Delete(_home, true);
            if (!_hadMachineWowKey && Directory.Exists(MachineWowFolder))
                Directory.Delete(MachineWowFolder, true);
            if (!_hadCacheFolder && Directory.Exists(CacheFolder))
                Directory.Delete(CacheFolder, true);
        }

        [Fact]
        public void MenuRejectsAnInvalidKeyRunsAConfirmedOptionAndQuits()
        {
            string bwmLog = CreateFile(BwmFolder, "bwm.log");
            StringBuilder output = new();
            using Process tool = StartInTerminal(output);

            // The tool's console writes the ANSI cursor-position query once it starts. That shows
            // it is up before any key is typed.
            WaitFor(output, "\u001b[6n", 1);
            Thread.Sleep(1500); // Mono reads the terminal's answer to its cursor query, then reads keys
            // Counts in WaitFor are cumulative over the whole output. The first "Are you sure ?"
            // belongs to option 4, so after Q the test waits for the second one.
            Type(tool, output, "7", "Please choose a valid option.", 1);
            Type(tool, output, "4", "Are you sure ?", 1);
            Type(tool, output, "Y", "Summary", 1);
            // Three showings of the menu prompt means the prompt reappeared after option 4
            // finished.
            WaitFor(output, "Select option or type Q to Quit", 3);
            Type(tool, output, "Q", "Are you sure ?", 2);
            // There is no wait after the final Y. The exit within 20 seconds shows the quit was
            // confirmed, and the output becomes the failure message.
            tool.StandardInput.Write("Y");

            Assert.True(tool.WaitForExit(20000), output.ToString());
            // bwm.log being gone shows the confirmed option 4 actually ran.
            Assert.False(File.Exists(bwmLog));
        }

        [Fact]
        public void Option1RemovesBuddyFilesAndSettingsOnly()
        {
            string buddyExe = CreateFile(BuddyFolder, "Bin", "myGPBuddyV2.exe");
            string bwmLog = CreateFile(BwmFolder, "bwm.log");
            string buddyKey = CreateRegistryKey(UserStore, @"Software\talnoVik\myGPBuddy", "InstalledVersion");
            string otherKey = CreateRegistryKey(UserStore, @"Software\talnoVik\other", "Other");

            // Option 1 must remove Buddy's files and its HKCU key. It must leave the Widget
            // Manager's log and sibling company keys in place.
            RunTool("1");

            Assert.False(Directory.Exists(Path.GetDirectoryName(buddyExe)));
            Assert.False(Directory.Exists(buddyKey));
            Assert.True(File.Exists(bwmLog));
            Assert.True(Directory.Exists(otherKey));
        }

        [Fact]
        public void FileThatCannotBeDeletedIsCountedAsAnErrorAndTheCleanupGoesOn()
        {
            string lockedExe = CreateFile(BuddyFolder, "Bin", "myGPBuddyV2.exe");
            string buddyLog = CreateFile(BuddyFolder, "Logs", "buddy.log");
            string buddyKey = CreateRegistryKey(UserStore, @"Software\talnoVik\myGPBuddy", "InstalledVersion");
            // An immutable file cannot be deleted even by root, so this file is the one delete
            // that fails.
            SetImmutable(lockedExe, true);

            string output;
            try
            {
                output = RunTool("1");
            }
            finally
            {
                // The flag is cleared before the asserts, so a failing assert still leaves _home
                // deletable in Dispose.
                SetImmutable(lockedExe, false);
            }

            // The tool counts the failed delete, yet still removes the other file and the registry
            // key.
            Assert.Contains("myGPBuddy Cleaned, 1 error(s)", output);
            Assert.True(File.Exists(lockedExe));
            Assert.False(File.Exists(buddyLog));
            Assert.False(Directory.Exists(buddyKey));
        }

        [Fact]
        public void Option2RemovesWidgetManagerFilesRunValueAndMachineSettings()
        {
            string bwmFile = CreateFile(BwmFolder, "Installers", "x.msi");
            string buddyExe = CreateFile(BuddyFolder, "myGPBuddyV2.exe");
            string bwmKey = CreateRegistryKey(MachineStore, @"SOFTWARE\WOW6432Node\talnoVik\myGPBuddyWidgetManager", "Version");
            // The Run key holds two values, and only the BuddyWidgetManager value may go.
            // CreateRegistryKey writes each value's data equal to its name, so the text check
            // below covers both the name and the data.
            string runKey = CreateRegistryKey(MachineStore, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "BuddyWidgetManager", "Other");

            RunTool("2");

            Assert.False(Directory.Exists(Path.GetDirectoryName(bwmFile)));
            Assert.True(File.Exists(buddyExe));
            Assert.False(Directory.Exists(bwmKey));
            string runValues = File.ReadAllText(Path.Combine(runKey, "values.xml"));
            Assert.DoesNotContain("BuddyWidgetManager", runValues);
            Assert.Contains("Other", runValues);
        }

        [Fact]
        public void Option3EmptiesTheWidgetManagerCache()
        {
            // The cache folder is under CommonApplicationData rather than HOME. Dispose removes it
            // if this test created it.
            string cachedMsi = CreateFile(CacheFolder, "myGPBuddyWidgetManager", "Installers", "BW_2.1.0_42.msi");
            string bwmLog = CreateFile(BwmFolder, "bwm.log");

            RunTool("3");

            Assert.False(File.Exists(cachedMsi));
            Assert.True(File.Exists(bwmLog));
        }

        [Fact]
        public void Option5RemovesEverythingOfBothApps()
        {
            string buddyExe = CreateFile(BuddyFolder, "myGPBuddyV2.exe");
            string bwmLog = CreateFile(BwmFolder, "bwm.log");
            string buddyKey = CreateRegistryKey(UserStore, @"Software\talnoVik\myGPBuddy", "InstalledVersion");
            string bwmKey = CreateRegistryKey(MachineStore, @"SOFTWARE\WOW6432Node\talnoVik\myGPBuddyWidgetManager", "Version");

            RunTool("5");

            Assert.False(File.Exists(buddyExe));
            Assert.False(File.Exists(bwmLog));
            Assert.False(Directory.Exists(buddyKey));
            Assert.False(Directory.Exists(bwmKey));
        }

        [Fact]
        public void Option6UpdatesTheUnsafeBindingRedirectInBuddysConfig()
        {
            // The tool's path has Windows separators: under Mono, XmlDocument.Load reads them as folders,
            // while Save writes one file whose name holds them.
            string configPath = Path.Combine(LocalAppData, @"talnoVik\myGPBuddy\Bin\myGPBuddyV2.exe.config");
            // The file is written through real subfolders so that XmlDocument.Load can find it.
            // The check reads configPath, the single file whose name holds backslashes, where Save
            // writes.
            File.WriteAllText(CreateFile(LocalAppData, "talnoVik", "myGPBuddy", "Bin", "myGPBuddyV2.exe.config"),
                @"<configuration><runtime><assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">
                    <dependentAssembly><assemblyIdentity name=""System.Runtime.CompilerServices.Unsafe"" />
                      <bindingRedirect oldVersion=""0.0.0.0-4.0.4.1"" newVersion=""4.0.4.1"" /></dependentAssembly>
                    <dependentAssembly><assemblyIdentity name=""Newtonsoft.Json"" />
                      <bindingRedirect oldVersion=""0.0.0.0-13.0.0.0"" newVersion=""13.0.0.0"" /></dependentAssembly>
                  </assemblyBinding></runtime></configuration>");

            RunTool("6");

            XmlDocument config = new();
            // File.ReadAllText opens the backslash name as one file, unlike XmlDocument.Load as
            // described above.
            config.LoadXml(File.ReadAllText(configPath));
            XmlElement[] redirects = config.GetElementsByTagName("bindingRedirect").Cast<XmlElement>().ToArray();
            Assert.Equal("0.0.0.0-6.0.0.0", redirects[0].GetAttribute("oldVersion"));
            Assert.Equal("6.0.0.0", redirects[0].GetAttribute("newVersion"));
            Assert.Equal("13.0.0.0", redirects[1].GetAttribute("newVersion"));
        }

        [Fact]
        public void CommandFileRunsItsLinesInOrderAndStopsAtTheFirstError()
        {
            string buddyLog = CreateFile(BuddyFolder, "buddy.log");
            string buddyExe = CreateFile(BuddyFolder, "myGPBuddyV2.exe");
            string package = CreateFile(_home, "buddy.msi");
            // Copying sleep under the name killme gives the running process that name, so KILL
            // "killme" can find it.
            string sleeper = Path.Combine(_home, "killme");
            File.Copy("/bin/sleep", sleeper);
            using Process running = Process.Start(sleeper, "60");
            string commandFile = CreateFile(_home, "commands.txt");
            File.WriteAllLines(commandFile, new[]
            {
                "# empty the cache, remove the logs, install, stop the process, then a failing uninstall",
                "",
                "OPTION 3",
                "OPTION 4",
                $"INSTALL \"{package}\"",
                "KILL \"killme\"",
                $"UNINSTALL \"{Path.Combine(_home, "missing.msi")}\"",
                "OPTION 1"
            });

            // X followed by a quoted path runs that file's commands without showing the menu.
            string output = RunTool($"X \"{commandFile}\"");

            // OPTION 4 removed the log. OPTION 1, which would remove buddyExe, never ran, because
            // UNINSTALL of a missing package stopped the file.
            Assert.False(File.Exists(buddyLog));
            // PATH starts with the stubs folder, so the INSTALL line is checked by what the
            // msiexec found there prints.
            Assert.Contains($"msiexec stand-in: /i \"{package}\"", output);
            Assert.True(running.WaitForExit(5000));
            Assert.Contains("Error executing UNINSTALL, further execution stopped.", output);
            Assert.True(File.Exists(buddyExe));
            // The whole file run prints one Summary.
            Assert.Single(Regex.Matches(output, "Summary"));
            Assert.Equal(2, Regex.Matches(output, "Completion - myGPBuddyWidgetManager Cleaned").Count); // options 3 and 4
        }

        [Theory]
        [InlineData("X")]
        [InlineData("X missing-commands.txt")]
        public void CommandFileThatIsNotGivenOrMissingHasNoCommands(string arguments)
        {
            // A missing argument and a file that does not exist both end with the same message,
            // not an error.
            Assert.Contains("No commands to execute", RunTool(arguments));
        }

        [Fact]
        public void CommandFileOptionWithoutAValueIsAnError()
        {
            string buddyLog = CreateFile(BuddyFolder, "buddy.log");
            string commandFile = CreateFile(_home, "commands.txt");
            // A bare OPTION fails. The OPTION 4 after it never runs, so buddy.log survives.
            File.WriteAllLines(commandFile, new[] { "OPTION", "OPTION 4" });

            string output = RunTool($"X \"{commandFile}\"");

            Assert.Contains("Error executing OPTION", output);
            Assert.True(File.Exists(buddyLog));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)] // a machine that is already clean
        public void MissingRegistryTreeIsAWarningNotAnError(bool companyKeyExists)
        {
            // true leaves the company key present but without its myGPBuddy subkey. false leaves
            // no HKCU registry under the fresh home at all.
            if (companyKeyExists)
                CreateRegistryKey(UserStore, @"Software\talnoVik\other", "Other");

            string output = RunTool("1");

            Assert.Contains(companyKeyExists
                ? @"Warning - Could not remove subtree HKEY_CURRENT_USER - Software\talnoVik\myGPBuddy"
                : @"Warning - HKEY_CURRENT_USER Software\talnoVik nothing to delete.", output);
            Assert.DoesNotContain("Error - ", output);
        }

        /// <summary>
        /// Creates a key with string values in one of Mono's registry stores: a folder a key, its values in values.xml.
        /// </summary>
        private static string CreateRegistryKey(string store, string keyPath, params string[] valueNames)
        {
            // Mono stores key names lowercased with / as separator. For example,
            // Software\talnoVik\myGPBuddy becomes software/talnovik/mygpbuddy under the store.
            string keyFolder = Path.Combine(store, keyPath.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(keyFolder);
            // Each value is a string whose data equals its name. With no names, this writes an
            // empty values element.
            File.WriteAllText(Path.Combine(keyFolder, "values.xml"),
                "<values>" + string.Concat(valueNames.Select(n => $"<value name=\"{n}\" type=\"string\">{n}</value>")) + "</values>");
            return keyFolder;
        }

        private static string CreateFile(params string[] pathParts)
        {
            string path = Path.Combine(pathParts);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file's content is its own path, so every file is non-empty.
            File.WriteAllText(path, path);
            return path;
        }

        /// <summary>
        /// Locks a file as a file in use is locked on Windows: even root cannot delete an immutable file.
        /// </summary>
        private static void SetImmutable(string path, bool immutable)
        {
            using Process chattr = Process.Start("chattr", $"{(immutable ? "+i" : "-i")} \"{path}\"");
            chattr.WaitForExit();
            // chattr needs root and a file system that supports the flag. If it fails, the test
            // fails here, before the tool runs.
            Assert.Equal(0, chattr.ExitCode);
        }

        private ProcessStartInfo GetStartInfo(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = _home
            };
            // The child sees HOME as _home, so Mono's HKCU store and LocalApplicationData both
            // land inside the temporary folder.
            startInfo.EnvironmentVariables["HOME"] = _home;
            // The stubs folder goes ahead of the inherited PATH, so programs the tool starts by
            // name are looked up there first.
            startInfo.EnvironmentVariables["PATH"] = TestPaths.Repo("stubs") + ":" + startInfo.EnvironmentVariables["PATH"];
            // If XDG_DATA_HOME were left in place, LocalApplicationData would point outside _home
            // and the tool would miss the seeded files.
            startInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");
            return startInfo;
        }

        private string RunTool(string arguments)
        {
            using Process process = Process.Start(GetStartInfo("mono", $"\"{ToolPath}\" {arguments}"));
            // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Starts the tool in a terminal of its own (script gives it one), as the menu reads keys from a console.
        /// </summary>
        private Process StartInTerminal(StringBuilder output)
        {
            // script gives mono a pseudo-terminal. -q silences script's own messages, -e returns
            // the child's exit code, -c runs the command, and the session record goes to
            // /dev/null.
            ProcessStartInfo startInfo = GetStartInfo("script", $"-qec \"mono '{ToolPath}'\" /dev/null");
            // TERM is set so Mono drives the console as an xterm, which is where the cursor query
            // awaited in the menu test comes from.
            startInfo.EnvironmentVariables["TERM"] = "xterm";
            Process process = Process.Start(startInfo);
            // The thread reads one char at a time, so prompts without a newline show up at once.
            // Appends are locked against WaitFor's reads, and IsBackground keeps the thread from
            // holding the test process open.
            new Thread(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0)
                    lock (output) output.Append((char)c);
            }) { IsBackground = true }.Start();
            return process;
        }

        private static void Type(Process tool, StringBuilder output, string key, string expected, int expectedCount)
        {
            tool.StandardInput.Write(key);
            tool.StandardInput.Flush();
            WaitFor(output, expected, expectedCount);
        }

        private static void WaitFor(StringBuilder output, string expected, int expectedCount)
        {
            // The loop gives up after 200 polls of 100 ms, about 20 seconds.
            for (int i = 0; i < 200; i++)
            {
                lock (output)
                {
                    string text = output.ToString();
                    // The count comes from how much shorter the text gets with every match
                    // removed. For example, "abab" with "ab" gives (4 - 0) / 2 = 2 non-overlapping
                    // matches.
                    int count = (text.Length - text.Replace(expected, string.Empty).Length) / expected.Length;
                    if (count >= expectedCount) return;
                }
                Thread.Sleep(100);
            }

            lock (output) throw new TimeoutException($"'{expected}' did not appear {expectedCount} time(s) in:\n{output}");
        }
    }
}
