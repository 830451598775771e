using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Snippets, history and licence files default to the user's LocalAppData; the tests point that
// folder at a fresh temporary one and run one at a time, since those stores keep static caches.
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
