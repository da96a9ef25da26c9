using System;

namespace License.Library
{
    public static class SystemInfo
    {
        /// <summary>
        /// Hardware Id dieses Rechners für die Software name: Hash über Rechnername, Prozessoranzahl und Betriebssystem
        /// </summary>
        public static string GetSystemInfo(string name)
        {
            return LicenseDefinitions.Hash(Environment.MachineName + Environment.ProcessorCount + Environment.OSVersion, name);
        }
    }
}
