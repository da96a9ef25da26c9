/*
 * Activation fields plus the license type id, sent as license_type_id.
 */
using System.Text.Json.Serialization;

namespace License.Requests
{
    public class ValidateRequest : ActivateRequest
    {

        [JsonPropertyName("license_type_id")]
        public int LicenseTypeId { get; set; }
    }
}
