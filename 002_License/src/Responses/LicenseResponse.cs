using License.Library;
using System.Text.Json.Serialization;

namespace License.Responses
{
    /// <summary>
    /// Data response for license requests
    /// </summary>
    public class LicenseResponse : ApiResponse
    {
        /// <summary>
        /// Hash is not read from JSON, so it stays empty until Write sets it.
        /// </summary>
        [JsonPropertyName("license")]
        public Library.License License { get; set; }
        
    }
}
