/*
 * Represents one licensed feature, both as received from the API and as kept in the registry.
 * Write stores each field under the REG_F_ names and then a salted SHA-256 checksum of those
 * fields plus the key's path. Read rebuilds the object from a key, and ValidateIntegrity
 * recomputes the checksum and throws InvalidHashException on a mismatch, which
 * Manager.GetFeatureCount uses to skip altered features.
 */
using License.Library.Exceptions;
using Microsoft.Win32;
using System;
using System.Text;
using System.Text.Json.Serialization;

namespace License.Library
{
    public class LicenseFeature
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("feature_id")]
        public int FeatureId { get; set; }

        [JsonPropertyName("license")]
        public string License { get; set; }

        [JsonPropertyName("amount")]
        public int Amount { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonIgnore]
        public string Hash { get; set; } = string.Empty;

        /// <summary>
        /// Not serialized. It is set from the registry key's full name on Write and on Read, so it
        /// enters the checksum and ties a stored feature to the key it was written under.
        /// </summary>
        [JsonIgnore]
        public string RegPath { get; set; } = string.Empty;

        internal string FetchHash()
        {
            // Fields are joined without separators in a fixed order. Write and ValidateIntegrity
            // both depend on this exact sequence, so changing it makes every stored checksum
            // mismatch.
            var core = new StringBuilder();
            core.Append(Id);
            core.Append(this.License);
            core.Append(FeatureId);
            core.Append(Amount);
            core.Append(Name);
            core.Append(RegPath);

            return LicenseDefinitions.Hash(core.ToString(), LicenseDefinitions.HASH_SALT);
        }

        public void Write(RegistryKey key)
        {
            // The path must be set before FetchHash below so that the stored checksum covers it.
            this.RegPath = key.Name;

            RegistryManager manager = new RegistryManager(key);

            manager.WriteValue(this.Id, LicenseDefinitions.REG_F_ID);
            manager.WriteValue(this.License, LicenseDefinitions.REG_F_LICENSE);
            manager.WriteValue(this.FeatureId, LicenseDefinitions.REG_F_FEATURE_ID);
            manager.WriteValue(this.Amount, LicenseDefinitions.REG_F_AMOUNT);
            manager.WriteValue(this.Name, LicenseDefinitions.REG_F_NAME);

            this.Hash = FetchHash();
            manager.WriteValue(this.Hash, LicenseDefinitions.REG_F_HASH);
        }

        public static LicenseFeature Read(RegistryKey key)
        {
            RegistryManager manager = new(key);
            LicenseFeature CurrentLicenseFeature = new LicenseFeature();
            // Missing values fall back to 0 or an empty string. A missing checksum leaves Hash
            // empty, which ValidateIntegrity rejects.
            CurrentLicenseFeature.Id = Convert.ToInt32(manager.GetValue(LicenseDefinitions.REG_F_ID) ?? 0);
            CurrentLicenseFeature.License = manager.GetValue(LicenseDefinitions.REG_F_LICENSE)?.ToString() ?? string.Empty;
            CurrentLicenseFeature.FeatureId = Convert.ToInt32(manager.GetValue(LicenseDefinitions.REG_F_FEATURE_ID) ?? 0);
            CurrentLicenseFeature.Amount = Convert.ToInt32(manager.GetValue(LicenseDefinitions.REG_F_AMOUNT) ?? 0);
            CurrentLicenseFeature.Name = manager.GetValue(LicenseDefinitions.REG_F_NAME)?.ToString() ?? string.Empty;
            CurrentLicenseFeature.Hash = manager.GetValue(LicenseDefinitions.REG_F_HASH)?.ToString() ?? string.Empty;
            CurrentLicenseFeature.RegPath = key.Name;

            return CurrentLicenseFeature;
        }

        public void ValidateIntegrity()
        {
            if (string.IsNullOrWhiteSpace(Hash) || Hash != FetchHash())
                throw new InvalidHashException();
        }
    }
}
