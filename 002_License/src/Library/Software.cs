/*
 * Represents the product a license belongs to, holding its id and name from the API. It saves both
 * to a registry key together with a salted checksum. Write stores the fields and then the checksum
 * computed from them, and Read loads them with 0 or empty defaults. ValdiateIntegrity throws
 * InvalidHashException when the stored checksum is empty or differs from a freshly computed one.
 */
using License.Library.Exceptions;
using Microsoft.Win32;
using System;
using System.Text;
using System.Text.Json.Serialization;

namespace License.Library
{
    public class Software
    {
        [JsonPropertyName("software_id")]
        public int SoftwareId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonIgnore]
        public string Hash { get; set; } = string.Empty;

        internal string FetchHash()
        {
            // The checksum input is the id followed directly by the name, the same order that
            // Write and ValdiateIntegrity use.
            var core = new StringBuilder();
            core.Append(SoftwareId);
            core.Append(Name);

            return LicenseDefinitions.Hash(core.ToString(), LicenseDefinitions.HASH_SALT);
        }

        public void Write(RegistryKey key)
        {
            RegistryManager manager = new RegistryManager(key);

            manager.WriteValue(SoftwareId, LicenseDefinitions.REG_S_SOFTWARE_ID);
            manager.WriteValue(Name, LicenseDefinitions.REG_S_NAME);

            Hash = FetchHash();
            manager.WriteValue(Hash, LicenseDefinitions.REG_S_HASH);
        }

        public static Software Read(RegistryKey key)
        {
            RegistryManager manager = new RegistryManager(key);
            Software CurrentSoftware = new Software();
            CurrentSoftware.SoftwareId = Convert.ToInt32(manager.GetValue(LicenseDefinitions.REG_S_SOFTWARE_ID) ?? 0);
            CurrentSoftware.Name = manager.GetValue(LicenseDefinitions.REG_S_NAME)?.ToString() ?? string.Empty;
            CurrentSoftware.Hash = manager.GetValue(LicenseDefinitions.REG_S_HASH)?.ToString() ?? string.Empty;
            return CurrentSoftware;
        }

        public void ValdiateIntegrity()
        {
            if (string.IsNullOrWhiteSpace(Hash) || Hash != FetchHash())
                throw new InvalidHashException();
        }
    }
}
