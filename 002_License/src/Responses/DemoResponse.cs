/*
 * Demo reply: the license key, its run end date, and the software ids and name it covers. A
 * missing runs_until leaves DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace License.Responses
{
    public class DemoResponse : ApiResponse
    {
        [JsonPropertyName("license")]
        public string License { get; set; }
        [JsonPropertyName("runs_until")]
        public DateTime RunsUntil { get; set; }
        [JsonPropertyName("software_ids")]
        public List<int> SoftwareIds { get; set; } = new List<int>();
        [JsonPropertyName("software_name")]
        public string SoftwareName { get; set; } = string.Empty;

    }
}
