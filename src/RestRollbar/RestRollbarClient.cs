/*
 * Builds a Rollbar message item as JSON and posts it synchronously with WebClient, so an HTTP or
 * network failure reaches the caller as a WebException. Each new client copies the access token
 * and environment from the static defaults as it is constructed. InitDefaults must therefore run
 * before a client is created, and a later call does not change clients that already exist.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calmezo.Connector.RestRollbar
{
    /// <summary>
    /// Posts items to Rollbar's item API.
    /// </summary>
    public class RestRollbarClient
    {
        public const string DefaultEndpoint = "https://api.rollbar.com/api/1/item/";

        private static string defaultAccessToken;
        private static string defaultEnvironment;

        public static void InitDefaults(string accessToken, string environment)
        {
            defaultAccessToken = accessToken;
            defaultEnvironment = environment;
        }

        public string Endpoint { get; set; } = DefaultEndpoint;
        public string AccessToken { get; set; } = defaultAccessToken;
        public string Environment { get; set; } = defaultEnvironment;

        /// <param name="level">critical, error, warning, info or debug</param>
        public void PostItem(string level, string message)
        {
            // The text sits at data.body.message.body; for example, level "error" with "Disk full"
            // gives
            // {"access_token":…,"data":{"environment":…,"level":"error","body":{"message":{"body":"Disk
            // full"}}}}.
            var item = new JObject
            {
                ["access_token"] = AccessToken,
                ["data"] = new JObject
                {
                    ["environment"] = Environment,
                    ["level"] = level,
                    ["body"] = new JObject { ["message"] = new JObject { ["body"] = message } },
                },
            };
            using (var client = new WebClient())
            {
                // Set explicitly so that non-ASCII message text is sent as UTF-8 rather than in
                // WebClient's default encoding.
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(Endpoint, item.ToString(Formatting.None));
            }
        }
    }
}
