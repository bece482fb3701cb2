using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in this collection share static and registry state, so they must not run side by side.
    /// </summary>
    [CollectionDefinition("Exchange", DisableParallelization = true)]
    public class ExchangeCollection
    {
    }

    // The product's settings under HKLM, kept by Mono's file-backed registry in a folder of the tests' own.
    static class Machine
    {
        /// <summary>
        /// Each test run gets a new registry folder, so values saved by earlier runs are never
        /// seen.
        /// </summary>
        static Machine()
        {
            string dir = Path.Combine(Path.GetTempPath(), "melmeto-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
        }

        public static void Set(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Melmeto Ltd\melmeTo"))
            {
                key.SetValue(name, value);
            }
        }
    }
}
