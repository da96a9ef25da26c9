/*
 * Holds a license as returned by the API and keeps it in the Windows registry with an integrity
 * hash. JSON names on the properties bind it to API responses. Write stores the fields and the
 * nested type, software and features under a given key, then records a salted hash of them last.
 * Read restores the same layout along with the stored hash. ValidateIntegrity recomputes the hash
 * with FetchHash and compares, so a change to any hashed field makes it fail.
 */
using License.Library.Exceptions;
using License.Responses;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;


namespace License.Library
{
    public class License
    {
        [JsonPropertyName("license")]
        public string Key { get; set; }
        [JsonPropertyName("active")]
        public bool Active { get; set; }
        [JsonPropertyName("runs_until")]
        public DateTime RunsUntil { get; set; }
        [JsonPropertyName("updates_until")]
        public DateTime UpdatesUntil { get; set; }
        [JsonPropertyName("customer_name")]
        public string CustomerName { get; set; }
        [JsonPropertyName("customer_email")]
        public string CustomerEmail { get; set; }
        [JsonPropertyName("customer_id")]
        public int CustomerId { get; set; }


        [JsonPropertyName("license_type")]
        public LicenseType LicenseType { get; set; }
        [JsonPropertyName("software")]
        public Software Software { get; set; }
        [JsonPropertyName("features")]
        public List<LicenseFeature> Features { get; set; }

        /// <summary>
        /// Major version that the license is valid for
        /// </summary>
        [JsonPropertyName("major")]
        public int Major { get; set; }
        /// <summary>
        /// Minor version that the license is valid for
        /// </summary>
        [JsonPropertyName("minor")]
        public int Minor { get; set; }
        /// <summary>
        /// Patch (build) version that the license is valid for
        /// </summary>
        [JsonPropertyName("patch")]
        public int Patch { get; set; }
        /// <summary>
        /// Revision version that the license is valid for
        /// </summary>
        [JsonPropertyName("revision")]
        public int Revision { get;  set; }

        /// <summary>
        /// License version
        /// </summary>
        [JsonIgnore]
        public Version Version
        {
            get
            {
                return new Version(Major, Minor, Patch, Revision);

            }
            set
            {
                Major = value.Major;
                Minor = value.Minor;
                // Version.Build maps to Patch. A Version made from two parts, e.g. new Version(1,
                // 2), has Build and Revision of -1. These are stored as-is and make the getter
                // throw ArgumentOutOfRangeException.
                Patch = value.Build;
                Revision = value.Revision;
            }
        }


        /// <summary>
        /// Not serialized, so a freshly deserialized license has an empty Hash. ValidateIntegrity
        /// rejects it until Write or Read sets it.
        /// </summary>
        [JsonIgnore]
        public string Hash { get; set; } = string.Empty;


        /// <summary>
        /// Has no JSON name attribute, so it binds to "Erneuert" by its name. It is stored under
        /// Color4 and is not part of FetchHash.
        /// </summary>
        public int Erneuert { get; set; } = 0;

        /// <summary>
        /// Concatenates the fields' text in this fixed order, then the nested objects' own hashes,
        /// and salts the result. DateTimes are appended in the current culture's format, so the
        /// result changes if the culture does. Erneuert and Hash are not included, and LicenseType,
        /// Software and Features must be non-null.
        /// </summary>
        private string FetchHash()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Key);
            builder.Append(Active);
            builder.Append(RunsUntil);
            builder.Append(UpdatesUntil);
            builder.Append(CustomerName);
            builder.Append(CustomerEmail);
            builder.Append(CustomerId);
            builder.Append(Major);
            builder.Append(Minor);
            builder.Append(Patch);
            builder.Append(Revision);

            builder.Append(LicenseType.FetchHash());
            builder.Append(Software.FetchHash());
            // Order matters: the same features in another order give a different hash.
            foreach (var feature in Features)
            {
                builder.Append(feature.FetchHash());
            }

            return LicenseDefinitions.Hash(builder.ToString(), "LICENSE_HASH_SALT_PLACEHOLDER");
        }


        #region Save / Write

        /// <summary>
        /// Stores the scalar fields as values of key, then the nested objects in Type, Software and
        /// Features subkeys. The hash is stored last, so it reflects the values just written.
        /// LicenseType, Software and Features must be set, or a NullReferenceException follows.
        /// </summary>
        public void Write(RegistryKey key)
        {
            RegistryManager manager = new RegistryManager(key);
            manager.WriteValue(Key, "License");
            manager.WriteValue(Active, "Active");
            manager.WriteValue(LicenseDefinitions.EncryptTime(RunsUntil), "Color2");
            manager.WriteValue(LicenseDefinitions.EncryptTime(UpdatesUntil), "Color3");
            manager.WriteValue(CustomerName, "Name");
            manager.WriteValue(CustomerEmail, "Email");
            manager.WriteValue(CustomerId, "Id");
            manager.WriteValue(Major, "Major");
            manager.WriteValue(Minor, "Minor");
            manager.WriteValue(Patch, "Patch");
            manager.WriteValue(Revision, "Revision");
            manager.WriteValue(Erneuert, "Color4");

            RegistryKey typeKey = null;
            // Opens the subkey if present and otherwise creates it. A null result skips that part
            // without error.
            if (manager.RegistryKeyExists("Type"))
                typeKey = manager.GetRegistryKey("Type");
            else
                typeKey = manager.CreateRegistryKey("Type");
            if (typeKey != null) { LicenseType.Write(typeKey); }

            RegistryKey softwareKey = null;
            if (manager.RegistryKeyExists("Software"))
                softwareKey = manager.GetRegistryKey("Software");
            else
                softwareKey = manager.CreateRegistryKey("Software");
            if (softwareKey != null) { Software.Write(softwareKey); }

            RegistryKey featuresKey = null;
            if (manager.RegistryKeyExists("Features"))
                featuresKey = manager.GetRegistryKey("Features");
            else
                featuresKey = manager.CreateRegistryKey("Features");
            if (featuresKey != null)
            {
                RegistryManager featuresManager = new RegistryManager(featuresKey);

                // Existing feature subkeys are removed first, so features dropped from the list do
                // not remain. Each feature then gets a subkey named by its Id. For a repeated Id,
                // CreateRegistryKey returns null because the key already exists, so only the first
                // of those features is written.
                foreach (var item in featuresKey.GetSubKeyNames())
                {
                    featuresManager.DeleteRegistryKey(item);
                }

                foreach (LicenseFeature feature in Features)
                {
                    RegistryKey featureKey = featuresManager.CreateRegistryKey(feature.Id.ToString());
                    if (featureKey != null) { feature.Write(featureKey); }
                }
            }

            Hash = FetchHash();
            manager.WriteValue(Hash, "Color");
        }

        /// <summary>
        /// Rebuilds a License from the layout Write uses. Missing values fall back to empty
        /// strings, false or 0. A missing Color2 or Color3 leaves that date at DateTime.MinValue. A
        /// missing Type or Software subkey throws, while a missing Features subkey yields an empty
        /// list.
        /// </summary>
        public static License Read(RegistryKey key)
        {
            RegistryManager manager = new RegistryManager(key);
            License license = new License();
            license.Key = manager.GetValue("License")?.ToString() ?? string.Empty;
            license.Active = Convert.ToBoolean(manager.GetValue("Active") ?? false);
            license.CustomerName = manager.GetValue("Name")?.ToString() ?? string.Empty;
            license.CustomerEmail = manager.GetValue("Email")?.ToString() ?? string.Empty;
            license.CustomerId = Convert.ToInt32(manager.GetValue("Id") ?? 0);
            license.Major = Convert.ToInt32(manager.GetValue("Major") ?? 0);
            license.Minor = Convert.ToInt32(manager.GetValue("Minor") ?? 0);
            license.Patch = Convert.ToInt32(manager.GetValue("Patch") ?? 0);
            license.Revision = Convert.ToInt32(manager.GetValue("Revision") ?? 0);
            license.Erneuert = Convert.ToInt32(manager.GetValue("Color4") ?? 0);

            object runs_until = manager.GetValue("Color2");
            if (runs_until != null)
                license.RunsUntil = LicenseDefinitions.DecryptTime(Convert.ToInt32(runs_until ?? 0));


            object updates_until = manager.GetValue("Color3");
            if (updates_until != null)
                license.UpdatesUntil = LicenseDefinitions.DecryptTime(Convert.ToInt32(updates_until ?? 0));


            // The stored hash is loaded, not recomputed. After a round trip it matches only if
            // DecryptTime(EncryptTime(d)) prints the same as d and the features come back in the
            // order they were written.
            license.Hash = manager.GetValue("Color")?.ToString() ?? string.Empty;

            RegistryKey typeKey = manager.GetRegistryKey("Type");
            if (typeKey != null)
                license.LicenseType = Library.LicenseType.Read(typeKey);
            else
                throw new Exception("Der Registry Key des Lizenztyp wurde nicht gefunden!");

            RegistryKey softwareKey = manager.GetRegistryKey("Software");
            if (softwareKey != null)
                license.Software = Library.Software.Read(softwareKey);
            else
                throw new Exception("Der Registry Key der Software wurde nicht gefunden!");

            license.Features = new List<LicenseFeature>();
            RegistryKey featuresKey = manager.GetRegistryKey("Features");
            if (featuresKey != null)
            {
                RegistryManager featuresManager = new RegistryManager(featuresKey);
                // Features are added in the order GetSubKeyNames returns them, and that order
                // feeds the recomputed hash.
                foreach (string feature in featuresKey.GetSubKeyNames())
                {
                    RegistryKey featureKey = featuresManager.GetRegistryKey(feature);
                    if (featureKey != null)
                        license.Features.Add(LicenseFeature.Read(featureKey));
                }
            }
            return license;
        }
        #endregion


        /// <summary>
        /// Throws InvalidHashException when the stored hash is blank or differs from a fresh
        /// FetchHash. It then asks the license type, the software and each feature to check
        /// themselves, and the first exception propagates.
        /// </summary>
        public void ValidateIntegrity(string hardwareId)
        {
            if (String.IsNullOrWhiteSpace(Hash) || Hash != FetchHash()) throw new InvalidHashException();
            if (LicenseType != null)
            {
                LicenseType.ValidateIntegrity();
            }
            if (Software != null)
            {
                Software.ValdiateIntegrity();
            }

            foreach (var feature in Features)
            {
                feature.ValidateIntegrity();
            }
        }

    }
}
