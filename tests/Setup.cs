using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

// Die Tests setzen statischen Zustand (Program, Manager.RegistryBase, APIClient.Base) und laufen deshalb nacheinander.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Setup
    {
        /// <summary>
        /// Eigener Registry Ordner der Tests; Lizenzdaten werden im deutschen Datumsformat gespeichert.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("REGISTRY_DIR", NewDir());
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        }

        internal static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "anhangexporter-tests", Path.GetRandomFileName())).FullName;
        }
    }
}
