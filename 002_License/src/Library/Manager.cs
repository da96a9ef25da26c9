/*
 * Owns the current license for one product. It stores the license under RegistryBase at
 * RegistryPath plus Name, checks it locally and against the license API, and answers feature and
 * expiry queries. The constructor computes a hardware id and loads any stored license.
 * ValidateAsync must then succeed before IsValid, GetFeatureCount or HasFeature can report
 * anything positive, because only it sets _isValid. ActivateAsync, DemoAsync and RegisterAsync
 * replace and save the license from an API response, while DeactivateAsync and ResetLicense delete
 * the stored key.
 */
using License.Library.Exceptions;
using License.Requests;
using License.Responses;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace License.Library
{
    public class Manager
    {
        /// <summary>
        /// Static, so every Manager in the process shares the same root hive, and changing it
        /// affects all instances.
        /// </summary>
        public static RegistryKey RegistryBase { get; set; } = Registry.CurrentUser;

        public License Lizenz { get; set; } = null;

        private string[] RegistryPath { get; }
        public string Name { get; }
        public string HardwareId { get; }
        /// <summary>
        /// Set only by ValidateAsync; IsValid returns false while this is false, whatever the
        /// stored license contains.
        /// </summary>
        private bool _isValid { get; set; } = false;


        public Manager(string name, params string[] registryPath)
        {
            this.Name = name;
            this.RegistryPath = registryPath;

            this.HardwareId = SystemInfo.GetSystemInfo(this.Name);
            Load();
        }

        private void Load()
        {
            // Checking first keeps CreateIfNotExists from creating an empty key when no license
            // has been stored. With no key, Lizenz stays null.
            if (RegKeyExists())
                this.Lizenz = License.Read(CreateIfNotExists());
        }

        private bool RegKeyExists()
        {
            RegistryManager _manager = new RegistryManager(RegistryBase);
            var _path = RegistryPath.Select(x => x).ToList();
            _path.Add(Name);

            return _manager.RegistryKeyExists(_path.ToArray());
        }

        private RegistryKey CreateIfNotExists()
        {
            RegistryManager _manager = new RegistryManager(RegistryBase);
            var _path = RegistryPath.Select(x => x).ToList();
            _path.Add(Name);
            RegistryKey key = null;

            if (!_manager.RegistryKeyExists(_path.ToArray()))
                key = _manager.CreateRegistryKey(_path.ToArray());
            else
                key = _manager.GetRegistryKey(_path.ToArray());

            if (key == null)
                throw new Exception("Der Registry Pfad konnte nicht eingelesen werden!");

            return key;
        }

        /// <summary>
        /// Creates RegistryPath plus the given name if needed and records the current UTC time
        /// there. Any exception becomes false, so the caller decides whether a failed write is
        /// fatal.
        /// </summary>
        private bool RegistryTryWrite(string name)
        {
            RegistryManager _manager = new RegistryManager(RegistryBase);
            var _path = RegistryPath.Select(x => x).ToList();
            _path.Add(name);
            try
            {
                if (!_manager.RegistryKeyExists(_path.ToArray()))
                    _manager.CreateRegistryKey(_path.ToArray());

                return _manager.WriteValue(DateTime.UtcNow.ToString("MM/dd/yyyy-HHmmss"), _path.Append("Letzteapierneuerung").ToArray());
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task ValidateAsync(bool forcevalidate = false, Version softwareversion = default)
        {
            // ist es überhaupt in der registry hinterlegt?
            try
            {
                if (Lizenz != null)
                {
                    bool failOnValidationError = false;
                    try
                    {
                        // Any exception from the integrity or type checks is swallowed by the
                        // catch below, so a license that fails here falls through to the API call
                        // instead of failing at once.
                        Lizenz.ValidateIntegrity(HardwareId);
                        // Vollversion
                        if (Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Vollversion)
                            _isValid = true;

                        if (Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Testversion ||
                            Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Mietversion)
                        {
                            // Lizenz ist noch nicht abgelaufen
                            if (Lizenz.RunsUntil >= DateTime.Now.Date)
                                _isValid = true;
                            else
                            {
                                // Marks an expired Testversion or Mietversion. Only with this flag
                                // set does an unreachable API lead to the grace period below
                                // instead of the null-response error.
                                failOnValidationError = true;
                            }
                        }

                        if (Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Kostenlos ||
                            Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.KostenlosDemoBenutzt)
                            _isValid = true;

                        // A running version whose major number is below the one stored with the
                        // license counts as invalid; for example, software 3.x with a license
                        // stored at 4.0 is rejected.
                        if (softwareversion != default && softwareversion.Major < Lizenz.Version.Major)
                            _isValid = false;


                        // A license that passed the local checks skips the API unless
                        // forcevalidate is set.
                        if (_isValid && !forcevalidate)
                            return;
                    }
                    catch (Exception)
                    {
                    }

                    // Checked again outside the try so that a drop in major version throws instead
                    // of being swallowed.
                    if (softwareversion != default && softwareversion.Major < Lizenz.Version.Major)
                        throw new RegistryException("Fehler Major Versions Änderung erkannt");

                    using (var client = new APIClient())
                    {
                        LicenseResponse response = null;
                        try
                        {
                            response = await client.ValidateAsync<LicenseResponse>(new ValidateRequest
                            {
                                CustomerActivationName = Lizenz.CustomerName,
                                LicenseTypeId = Lizenz.LicenseType.LicenseTypeId,
                                HardwareId = this.HardwareId,
                                License = Lizenz.Key,
                                SoftwareId = Lizenz.Software.SoftwareId,
                                Version = Assembly.GetEntryAssembly().GetName().Version
                            });
                        }
                        catch (Exception ex)
                        {

                            // For any other failure the exception is dropped, response stays null,
                            // and the null-response error below is thrown.
                            if (failOnValidationError)
                            {
                                if (!RegistryTryWrite("AnhangExporter"))
                                    throw new RegistryException("Fehler beim schreiben in die Registry", ex);

                                // Api is not AvAilable
                                Lizenz.Erneuert++;

                                // With API_TRIES at 3, the first three unreachable calls raise
                                // Erneuert to 1, 2 and 3, and each time RunsUntil is set to today
                                // plus two days and the license is saved. The fourth call throws
                                // ApiHttpException. Erneuert goes back to 0 only after a
                                // successful API response.
                                if (Lizenz.Erneuert <= LicenseDefinitions.API_TRIES)
                                {
                                    Lizenz.RunsUntil = DateTime.Today.AddDays(LicenseDefinitions.API_ADD_DAYS_IF_UNAVAILABLE);
                                    Lizenz.Write(CreateIfNotExists());
                                    return;
                                }
                                else
                                    throw new ApiHttpException("Fehler in der API Abfrage", ex);
                            }
                        }

                        if (response != null)
                        {
                            // A 401 deletes the stored license key. The response is still checked
                            // through IsSuccess below, and Lizenz in memory is left unchanged.
                            if (response.StatusCode == 401)
                            {
                                RegistryManager _manager = new RegistryManager(RegistryBase);
                                var key = _manager.GetRegistryKey(RegistryPath);
                                if (key != null)
                                    key.DeleteSubKeyTree(Name);
                            }
                            if (response.IsSuccess)
                            {
                                // The server's license replaces the local one, the retry counter
                                // is cleared, and the entry assembly's version is recorded for
                                // later major-version checks.
                                this.Lizenz = response.License;
                                this.Lizenz.Erneuert = 0;
                                this.Lizenz.Version = Assembly.GetEntryAssembly().GetName().Version;
                                this.Lizenz.Write(CreateIfNotExists());
                            }
                            else
                                throw new ApiException(response.StatusCode, response.Message);

                            // These checks run on the newly written license, so a server answer
                            // that is already expired or fails its integrity check still fails the
                            // call.
                            if (HasExpired())
                                throw new Exception("Die Lizenz ist abgelaufen!");

                            if (!HasIntegrity())
                                throw new Exception("Die Integrität der Lizenz ist kompromittiert");
                        }
                        else
                            throw new Exception("Die Antwort ist NULL. Fehler bei der Verbindung");
                    }
                }

                // Also reached when Lizenz is null, but IsValid still returns false in that case
                // because it requires a license.
                _isValid = true;
            }
            catch (Exception)
            {
                // Any failure clears _isValid before the exception propagates, so IsValid reports
                // false until a later ValidateAsync succeeds.
                _isValid = false;
                throw;
            }
        }

        public async Task ResetLicense()
        {
            // Deletes the license key under RegistryPath but leaves Lizenz and _isValid unchanged
            // in memory. Nothing is awaited, so the work finishes synchronously.
            RegistryManager _manager = new RegistryManager(RegistryBase);
            var key = _manager.GetRegistryKey(RegistryPath);
            if (key != null)
                key.DeleteSubKeyTree(Name);
        }

        public async Task ActivateAsync(ActivateRequest request)
        {
            using var client = new APIClient();

            var response = await client.ActivateAsync<LicenseResponse>(request);

            // Activation does not set _isValid, so IsValid stays false until ValidateAsync runs
            // afterwards. DemoAsync and RegisterAsync follow the same pattern.
            if (response.IsSuccess)
            {
                this.Lizenz = response.License;
                this.Lizenz.Erneuert = 0;
                this.Lizenz.Version = Assembly.GetEntryAssembly().GetName().Version;
                this.Lizenz.Write(CreateIfNotExists());
            }
            else
                throw new ApiException(response.StatusCode, response.Message);
        }


        public async Task DemoAsync(BaseRequest request)
        {
            using var client = new APIClient();

            var response = await client.DemoAsync<LicenseResponse>(request);

            if (response.IsSuccess)
            {
                this.Lizenz = response.License;
                this.Lizenz.Erneuert = 0;
                this.Lizenz.Version = Assembly.GetEntryAssembly().GetName().Version;
                this.Lizenz.Write(CreateIfNotExists());
            }
            else
                throw new ApiException(response.StatusCode, response.Message);
        }

        public async Task RegisterAsync(RegisterRequest request)
        {
            using var client = new APIClient();

            var response = await client.RegisterAsync<LicenseResponse>(request);

            if (response.IsSuccess)
            {
                this.Lizenz = response.License;
                this.Lizenz.Erneuert = 0;
                this.Lizenz.Version = Assembly.GetEntryAssembly().GetName().Version;
                this.Lizenz.Write(CreateIfNotExists());
            }
            else
                throw new ApiException(response.StatusCode, response.Message);
        }

        public async Task DeactivateAsync()
        {
            RegistryManager _manager = new RegistryManager(RegistryBase);
            var key = _manager.GetRegistryKey(RegistryPath);
            if (key != null)
                key.DeleteSubKeyTree(Name);

            // Unlike ResetLicense, this also clears the license in memory, so HasIntegrity,
            // IstDemo and IsValid return false afterwards.
            this.Lizenz = null;
        }

        public int GetFeatureCount(int featureId)
        {
            if (!IsValid())
                return 0;

            if (HasExpired())
                return 0;

            // An unexpired Testversion unlocks every feature with an unbounded count.
            if (IstDemo())
                return int.MaxValue;


            // Features whose checksum fails are skipped, and the amounts of the rest with a
            // matching FeatureId are added; for example, intact entries of 2 and 3 give 5.
            return Lizenz.Features.Where(x =>
            {
                try
                {
                    x.ValidateIntegrity();
                }
                catch (Exception)
                {
                    return false;
                }

                return x.FeatureId == featureId;
            })
            .Sum(x => x.Amount);
        }

        public bool HasFeature(int featureId)
        {
            return GetFeatureCount(featureId) > 0;
        }

        public bool HasExpired()
        {
            // Only time-limited types can expire, and only once the RunsUntil date is strictly
            // before today. A null license never counts as expired.
            return this.Lizenz != null && this.Lizenz.LicenseType.TimeLimited && this.Lizenz.RunsUntil.Date < DateTime.Now.Date;
        }

        public int GetRemainingDays()
        {
            if (this.Lizenz != null && this.Lizenz.LicenseType.TimeLimited)
            {
                // Returns whole days between today and RunsUntil, with a floor of 0. A license
                // running until three days from today gives 3, and one that ended yesterday gives
                // 0. Licenses that are not time-limited, or are missing, give int.MaxValue.
                return Math.Max(0, (int)(this.Lizenz.RunsUntil.Date - DateTime.Now.Date).TotalDays);
            }
            else
                return int.MaxValue;
        }

        public bool IstDemo()
        {
            return this.Lizenz != null && (this.Lizenz.LicenseType.LicenseTypeId == (int)(LicenseTypes.Testversion) && !HasExpired());
        }

        public bool HasIntegrity()
        {
            if (this.Lizenz != null)
            {
                try
                {
                    // Any exception from the license's own check counts as lost integrity.
                    this.Lizenz.ValidateIntegrity(this.HardwareId);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        public bool IsValid()
        {
            if (!_isValid)
                return false;

            // A valid result needs a successful ValidateAsync, a loaded license, intact checksums
            // and no expiry, and these are checked again on every call.
            return this.Lizenz != null && HasIntegrity() && !HasExpired();
        }
    }

}
