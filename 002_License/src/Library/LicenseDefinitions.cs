/*
 * Shared constants and helpers for the license store: registry value names grouped by prefix for
 * the license, its type, features and software, the retry and grace-day limits that Manager
 * applies when the API cannot be reached, dialog texts, and the salt that each FetchHash passes to
 * Hash. Hash produces the checksums that records write beside their data and compare later, and
 * EncryptTime and DecryptTime turn a date into an int and back.
 */
using System;

namespace License.Library
{
    public static class LicenseDefinitions
    {
        public const string REG_L_HASH = "Color";

        public const string REG_L_LICENSE = "License";
        public const string REG_L_ACTIVE = "Active";
        public const string REG_L_RUNS_UNTIL = "Color2";
        public const string REG_L_UPDATES_UNTIL = "Color3";
        public const string REG_L_CUSTOMER_NAME = "Name";
        public const string REG_L_CUSTOEMR_EMAIL = "Email";
        public const string REG_L_CUSTOMER_ID = "Id";
        public const string REG_L_V_MAJOR = "Major";
        public const string REG_L_V_MINOR = "Minor";
        public const string REG_L_V_PATCH = "Patch";
        public const string REG_L_V_REVISION = "Revision";

        public const string REG_L_TYPE = "Type";

        public const string REG_L_SOFTWARE = "Software";

        public const string REG_L_FEATURES = "Features";

        public const string REG_L_ERNEUERT = "Color4";




        public const string REG_T_LICENSE_TYPE_ID = "Id";
        public const string REG_T_NAME = "Name";
        public const string REG_T_TIME_LIMITED = "TimeLimited";
        public const string REG_T_HASH = "Color";

        public const string REG_F_ID = "Id";
        public const string REG_F_LICENSE = "License";
        public const string REG_F_FEATURE_ID = "FeatureId";
        public const string REG_F_AMOUNT = "Amount";
        public const string REG_F_NAME = "Name";
        public const string REG_F_HASH = "Color";

        public const string REG_S_SOFTWARE_ID = "Id";
        public const string REG_S_NAME = "Name";
        public const string REG_S_HASH = "Color";


        /// <summary>
        /// Manager counts failed API calls on an expired time-limited license in Erneuert. Up to
        /// this many are tolerated, and each one moves RunsUntil to today plus
        /// API_ADD_DAYS_IF_UNAVAILABLE days.
        /// </summary>
        public const int API_TRIES = 3;
        public const int API_ADD_DAYS_IF_UNAVAILABLE = 2;




        public const string HASH_SALT = "HASH_SALT_PLACEHOLDER";

        public const string DEMO_REGISTER_TEXT = "Geben Sie Ihre Daten an, um eine Demo Lizenz anzufordern.";
        public const string FREE_REGISTER_TEXT = "Um die Software zu nutzen, müssen Sie sich einmal registrieren. Ihre Daten werde nur für die Zählung der aktivierten Lizenzen genutzt und die Lizenz kann so einfach auf eine Pro Version nach dem Kauf upgegraded werden. \r\nWenn sie eine Version vor der 4.0.0.0 besaßen müssen eine upgrade Lizenz kaufen und sich neu registrieren .\r\n";
        public const string DEMO_REGISTER_TITLE = "Demo anfordern";
        public const string FREE_REGISTER_TITLE = "Registrieren";


        /// <summary>
        /// The salt is appended only when it has visible characters. The ASCII bytes are then
        /// hashed with SHA-256 and returned as 64 uppercase hex digits, so equal input always gives
        /// an equal string that can be compared with a stored one.
        /// </summary>
        public static string Hash(string raw, string salt = null)
        {
            if (!string.IsNullOrWhiteSpace(salt))
                raw += salt;
            var sb = new System.Text.StringBuilder();

            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                var enc = System.Text.Encoding.ASCII;
                var result = hash.ComputeHash(enc.GetBytes(raw));

                foreach (var b in result)
                    sb.Append(b.ToString("X2"));

                return sb.ToString();
            }
        }

        public static int EncryptTime(DateTime endzeit)
        {
            // Uses the current culture's short date. In a dd.MM.yyyy form the dots vanish, leaving
            // the digits ddMMyyyy, whose leading zero is lost when parsed, and the number is then
            // multiplied by 7. If a culture's short date keeps other separators, such as '/',
            // Convert.ToInt32 throws a FormatException.
            return Convert.ToInt32(endzeit.ToShortDateString().Replace(".", "").Replace(",", "")) * 7;
        }

        public static DateTime DecryptTime(int endzeit)
        {
            // Zero stands for no stored date and maps to DateTime's default value instead of being
            // parsed.
            if (endzeit == 0) return new DateTime();
            endzeit = endzeit / 7;
            string value = endzeit.ToString();
            // Dividing by 7 undoes EncryptTime. A one-digit day lost its leading zero, so a zero
            // is put back to restore the eight-digit ddMMyyyy layout.
            if (value.Length < 8) value = ("0" + value);
            var date = value.Substring(0, 2) + "." + value.Substring(2, 2) + "." + value.Substring(4, 4);

            var endDate = DateTime.Now;
            try
            {
                // Parsing uses the current culture. If the rebuilt string cannot be read, the
                // method returns the current moment instead.
                endDate = Convert.ToDateTime(date);
            }
            catch (Exception)
            {
                // ignored
            }

            return endDate;

        }

    }
}
