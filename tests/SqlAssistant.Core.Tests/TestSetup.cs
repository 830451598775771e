using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Snippets default to the user's LocalAppData; on Linux and macOS the tests point that folder
// (XDG_DATA_HOME) at a fresh temporary one, and they run one at a time since the snippet store
// keeps a static cache.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SqlAssistant.Core.Tests
{
    internal static class TestSetup
    {
        [ModuleInitializer]
        internal static void UseTemporaryProfile()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempDir());
        }

        internal static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "sqla-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
