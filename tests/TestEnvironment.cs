using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Melmedex.Rsm.Tests
{
    internal static class TestEnvironment
    {
        // The programs keep their user data (configurations, job history, caches) under the home
        // folder: each test run gets a fresh one, so runs don't see each other's files.
        [ModuleInitializer]
        internal static void UseFreshHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "rsmtests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }
}
