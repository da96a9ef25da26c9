using System.Text.Json.Serialization;
using System.Web;

namespace License.Requests
{
    /// <summary>
    /// Used by RegisterAsync and ActivateDemoAsync. Email is sent as "customer_email".
    /// </summary>
    public class RegisterRequest : BaseRequest
    {
        /// <summary>
        /// Der Name am Endgerät
        /// </summary>
        [JsonPropertyName("customer_activation_name")]
        public string CustomerActivationName { get; set; }
        /// <summary>
        /// Email des Nutzers
        /// </summary>
        [JsonPropertyName("customer_email")]
        public string Email { get; set; }

    }
}
