using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace myGPBuddy.Tests
{
    /// <summary>
    /// Runs the built cleanup tool under Mono, as its users run it, with HOME pointed at a temporary folder.
    /// </summary>
    public class CleanupToolTests : IDisposable
    {
        private static readonly string ToolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "myGPBuddyCleanupTool.exe");
        private readonly string _home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private string LocalAppData => Path.Combine(_home, ".local", "share");

        public void Dispose()
        {
            Directory.Delete(_home, true);
        }

        [Fact]
        public void Option4RemovesOnlyTheLogFilesOfBothApps()
        {
            string buddyLog = CreateFile(LocalAppData, "talnovik", "myGPBuddy", "buddy.log");
            string bwmLog = CreateFile(LocalAppData, "talnovik", "myGPBuddyWidgetManager", "logs", "bwm.log");
            string buddyData = CreateFile(LocalAppData, "talnovik", "myGPBuddy", "Bin", "myGPBuddyV2.exe");

            RunTool("4");

            Assert.False(File.Exists(buddyLog));
            Assert.False(File.Exists(bwmLog));
            Assert.True(File.Exists(buddyData));
        }

        private static string CreateFile(params string[] pathParts)
        {
            string path = Path.Combine(pathParts);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, path);
            return path;
        }

        private string RunTool(string arguments)
        {
            ProcessStartInfo startInfo = new("mono", $"\"{ToolPath}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["HOME"] = _home;
            startInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");

            using Process process = Process.Start(startInfo);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
