/*
 * Base for all replies. IsSuccess holds for status_code 200 through 299, e.g. 204 but not 300.
 */
using System.Text.Json.Serialization;

namespace License.Responses
{
    public class ApiResponse
    {
        [JsonPropertyName("status_code")]
        public int StatusCode { get; set; }
        [JsonPropertyName("message")]
        public string Message { get; set; }

        public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;
        public bool IsError => !IsSuccess;
    }
}
