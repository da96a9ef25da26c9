using License.Responses;
using System.Web;
using System.Text.Json.Serialization;

namespace License.Requests
{
    /// <summary>
    /// Sent to license/activate and license/deactivate, and extended by ValidateRequest. Null
    /// properties are left out of the form.
    /// </summary>
    public class ActivateRequest : BaseRequest
    {
        /// <summary>
        /// Der Lizenzkey.
        /// </summary>
        [JsonPropertyName("license")]
        public string License { get; set; }

        ///<summary>
        /// Der Name der für die Aktiverung der Lizenz für dieses eine Gerät verwendet werden soll.
        /// </summary>
        [JsonPropertyName("customer_activation_name")]
        public string CustomerActivationName { get; set; }
        
    }
}
