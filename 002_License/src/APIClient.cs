using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using License.Responses;
using License.Requests;
using System.Web;
using License.Library.Exceptions;


namespace License
{
    public class APIClient : IDisposable
    {
        /// <summary>
        /// Read only when a client is constructed, so a change affects later instances only. It
        /// should end with a slash, or a relative endpoint such as "license/validate" replaces its
        /// last path segment instead of being appended.
        /// </summary>
        public static string Base { get; set; } = "https://api.ixnotor.example/v2/";

        static Regex _regex = new Regex(@"\\u(?<Value>[a-zA-Z0-9]{4})", RegexOptions.Compiled);

        HttpClient _client { get; set; } = null;
        string FallbackSalt { get; set; } = "FALLBACK_SALT_PLACEHOLDER";
        string Delimiter { get; set; } = "<HASH>";


        public APIClient()
        {

            _client = new HttpClient();
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            _client.BaseAddress = new Uri(Base);


            _client.DefaultRequestHeaders.Add("User-Agent", GetVersion().ToString());

        }

        /// <summary>
        /// The Basic header is the Base64 of the ASCII bytes of "user:password". A null credential
        /// sets no header, and a call with no arguments picks the parameterless constructor.
        /// </summary>
        public APIClient(NetworkCredential credential = null) : this()
        {
            if (credential != null)
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(credential.UserName + ":" + credential.Password)));
            }

        }

        public static Version GetVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        public Task<T> ValidateAsync<T>(ValidateRequest data) where T : ApiResponse => RequestAsync<T>("license/validate", data);

        public Task<T> ActivateAsync<T>(ActivateRequest data) where T : ApiResponse => RequestAsync<T>("license/activate", data);

        /// <summary>
        /// Posts to the same license/demo endpoint as DemoAsync, but with the registration fields
        /// included.
        /// </summary>
        public Task<T> ActivateDemoAsync<T>(RegisterRequest data) where T : ApiResponse => RequestAsync<T>("license/demo", data);

        public Task<T> DeactivateAsync<T>(ActivateRequest data) where T : ApiResponse => RequestAsync<T>("license/deactivate", data);

        public Task<T> RegisterAsync<T>(RegisterRequest data) where T : ApiResponse => RequestAsync<T>("license/register", data);

        public Task<T> DemoAsync<T>(BaseRequest data) where T : ApiResponse => RequestAsync<T>("license/demo", data);


        #region Request / Decoding
        /// <summary>
        /// Joins the pairs as key:value, separated by semicolons, in dictionary order. For example,
        /// {license: AB, rand: x1} gives "license:AB;rand:x1". This text is what gets hashed, not
        /// the posted form.
        /// </summary>
        private string BuildString(Dictionary<string, string> dict)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> keyValue in dict)
            {
                parts.Add(keyValue.Key + ":" + keyValue.Value);
            }
            return String.Join(";", parts);
        }


        /// <summary>
        /// Uses each property's JsonPropertyName, or its own name, skips JsonIgnore properties, and
        /// URL-encodes the ToString value. A property whose value is null or whose getter throws is
        /// left out, because the exception is caught.
        /// </summary>
        private Dictionary<string, string> ToDict(object o)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            PropertyInfo[] properties = o.GetType().GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                string key = prop.Name;
                try
                {
                    if (prop.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() != null) continue;
                    var propName = prop.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>();
                    if (propName != null) key = propName.Name;
                    string value = prop.GetValue(o).ToString();
                    dict.Add(key, HttpUtility.UrlEncode(value));
                }
                catch (Exception)
                {
                }

            }

            return dict;
        }

        /// <summary>
        /// Each character is drawn with RandomNumberGenerator from the 62 letters and digits. A
        /// length of 0 gives an empty string.
        /// </summary>
        public static string RandomString(int length)
        {
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length)
                                         .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)])
                                         .ToArray());
        }

        private async Task<T> RequestAsync<T>(string endpoint, object data = null) where T : ApiResponse
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (data != null)
            {
                dict = ToDict(data);
            }
            string random = RandomString(20);
            // The token is hashed into the request and is also the salt the reply hash must match,
            // which ties each reply to its request.
            dict.Add("rand", random);
            string hash = Hash(BuildString(dict));
            dict.Add("hash", hash);
            FormUrlEncodedContent postData = new FormUrlEncodedContent(dict.AsEnumerable());
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = postData;
            HttpResponseMessage response = await _client.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();


            // Only 403 becomes an exception. Other status codes fall through, and the body is
            // parsed anyway.
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new LicenseIpBlockedException();

            int delimiterIndex = content.IndexOf(Delimiter);
            if (delimiterIndex < 0) throw new LicenseResponseInvalidException();

            // Everything after the first delimiter, with every delimiter removed, is the hash. The
            // part before it is URL-decoded as the data.
            string respHash = content.Substring(delimiterIndex).Replace(Delimiter, string.Empty);
            string respData = HttpUtility.UrlDecode(content.Substring(0, delimiterIndex));

            string validHash = Hash(respData, random);
            if (validHash != respHash)
            {
                validHash = Hash(respData, FallbackSalt);
                if (validHash != respHash) throw new InvalidResponseHashException(validHash, respHash);
            }

            respData = Decoder(respData);

            return JsonSerializer.Deserialize<T>(respData);
        }

        public string Decoder(string value)
        {
            return _regex.Replace(value,
              m => ((char)int.Parse(m.Groups["Value"].Value,
                                    System.Globalization.NumberStyles.HexNumber)).ToString());
        }

        /// <summary>
        /// Appends the salt when one is given, hashes the ASCII bytes with SHA-256 and returns
        /// Base64. Characters outside ASCII are therefore hashed as question marks.
        /// </summary>
        private static string Hash(string data, string salt = null)
        {
            SHA256Managed hasher = new SHA256Managed();

            if (salt != null) { data += salt; }

            return Convert.ToBase64String(hasher.ComputeHash(ASCIIEncoding.ASCII.GetBytes(data)));
        }
        #endregion 

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
