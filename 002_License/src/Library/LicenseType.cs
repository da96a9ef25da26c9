/*
 * Holds a license's type record: its id, name and time-limit flag, read from the API as JSON and
 * kept in the registry with a salted checksum. Write stores the fields and then the checksum, Read
 * loads them back with defaults for missing values, and ValidateIntegrity throws
 * InvalidHashException when the stored checksum is empty or differs from a recomputed one.
 */
using License.Library.Exceptions;
using Microsoft.Win32;
using System;
using System.Text;
using System.Text.Json.Serialization;

namespace License.Library
{
    public class LicenseType
    {
        [JsonPropertyName("license_type_id")]
        public int LicenseTypeId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Manager uses this flag to decide whether RunsUntil counts for expiry and remaining days.
        /// </summary>
        [JsonPropertyName("time_limited")]
        public bool TimeLimited { get; set; }

        [JsonIgnore]
        public string Hash { get; set; } = string.Empty;

        internal string FetchHash()
        {
            // The checksum input is the id followed by the name; TimeLimited is written to the
            // registry but is not part of it.
            var core = new StringBuilder();
            core.Append(LicenseTypeId);
            core.Append(Name);

            return LicenseDefinitions.Hash(core.ToString(), LicenseDefinitions.HASH_SALT);
        }

        public void Write(RegistryKey key)
        {
            RegistryManager manager = new RegistryManager(key);

            manager.WriteValue(this.LicenseTypeId, LicenseDefinitions.REG_T_LICENSE_TYPE_ID);
            manager.WriteValue(this.Name, LicenseDefinitions.REG_T_NAME);
            manager.WriteValue(this.TimeLimited, LicenseDefinitions.REG_T_TIME_LIMITED);

            Hash = FetchHash();
            manager.WriteValue(this.Hash, LicenseDefinitions.REG_T_HASH);
        }

        public static LicenseType Read(RegistryKey key)
        {
            RegistryManager manager = new RegistryManager(key);
            LicenseType CurrentLicenseType = new LicenseType();
            CurrentLicenseType.LicenseTypeId = Convert.ToInt32(manager.GetValue(LicenseDefinitions.REG_T_LICENSE_TYPE_ID) ?? 0);
            CurrentLicenseType.Name = manager.GetValue(LicenseDefinitions.REG_T_NAME)?.ToString() ?? string.Empty;
            // A missing flag reads as false, so that type is treated as never expiring.
            CurrentLicenseType.TimeLimited = Convert.ToBoolean(manager.GetValue(LicenseDefinitions.REG_T_TIME_LIMITED) ?? false);
            CurrentLicenseType.Hash = manager.GetValue(LicenseDefinitions.REG_T_HASH)?.ToString() ?? string.Empty;

            return CurrentLicenseType;
        }

        public void ValidateIntegrity()
        {
            if (string.IsNullOrWhiteSpace(Hash) || Hash != FetchHash())
                throw new InvalidHashException();
        }

        public bool IsFree()
        {
            // Free means id 4 or 5 of LicenseTypes.
            return LicenseTypeId == (int)LicenseTypes.Kostenlos || LicenseTypeId == (int)LicenseTypes.KostenlosDemoBenutzt;
        }
    }
}
