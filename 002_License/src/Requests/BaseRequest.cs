/*
 * Common fields of every request: the hardware and software ids, plus version parts derived from
 * Version and sent as major, minor, patch and revision. Version itself is not sent.
 */
using System;
using System.Text.Json.Serialization;

namespace License.Requests
{
    public class BaseRequest
    {

        [JsonPropertyName("hardware_id")]
        public string HardwareId { get; set; }
        [JsonPropertyName("software_id")]
        public int SoftwareId { get; set; }

        /// <summary>
        /// Aktuelle Version der Software
        /// </summary>
        [JsonIgnore]
        public Version Version { get; set; }


        /// <summary>
        /// Version must be set; otherwise each getter throws and ToDict leaves these fields out.
        /// Patch comes from Version.Build, so new Version(2, 1) sends patch -1 and revision -1.
        /// </summary>
        [JsonPropertyName("major")]
        public int Major
        {
            get
            {
                return Version.Major;
            }
        }

        [JsonPropertyName("minor")]
        public int Minor
        {
            get
            {
                return Version.Minor;
            }
        }
        [JsonPropertyName("patch")]
        public int Patch
        {
            get
            {
                return Version.Build;
            }
        }
        [JsonPropertyName("revision")]
        public int Revision
        {
            get
            {
                return Version.Revision;
            }
        }

    }
}
