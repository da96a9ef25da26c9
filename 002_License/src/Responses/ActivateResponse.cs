/*
 * Reply to activation and validation: license type, run and update end dates, allowed software
 * ids, activation limit and names. Properties missing from the JSON keep their defaults. The dates
 * default to DateTime.Now at construction, so an absent date reads as the moment the reply was
 * parsed, and MaxActivations defaults to 1.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace License.Responses
{
    /// <summary>
    /// Data response for activation and validation
    /// </summary>
    public class ActivateResponse : ApiResponse
    {
        [JsonPropertyName("license_type_id")]
        public int LicenseTypeId { get; set; } = 0;
        [JsonPropertyName("runs_until")]
        public DateTime RunsUntil { get; set; } = DateTime.Now;
        [JsonPropertyName("updates_until")]
        public DateTime UpdatesUntil { get; set; } = DateTime.Now;
        [JsonPropertyName("software_ids")]
        public List<int> SoftwareIds { get; set; } = new List<int>();
        [JsonPropertyName("max_activations")]
        public int MaxActivations { get; set; } = 1;
        [JsonPropertyName("customer_activation_name")]
        public string CustomerActivationName { get; set; } = string.Empty;
        [JsonPropertyName("software_name")]
        public string SoftwareName { get; set; } = string.Empty;
        
    }
}
