using System;
using System.IO;
using Xunit;

// The tests share the registry, machine folders and the event aggregator's subscriptions.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace myGPBuddy.Tests
{
    internal static class TestPaths
    {
        /// <summary>
        /// A path in the repository, found from the test's output folder.
        /// </summary>
        internal static string Repo(params string[] parts)
        {
            DirectoryInfo dir = new(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up parent folders until myGPBuddy.sln is found. If none is found, dir becomes
            // null past the root and the next check throws NullReferenceException.
            while (!File.Exists(Path.Combine(dir.FullName, "myGPBuddy.sln")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, Path.Combine(parts));
        }
    }
}
