/*
 * Calls a web API for a client after getting a bearer token from an identity server through the
 * OAuth 2.0 client-credentials grant. Both public methods build their request in BuildRequest,
 * which calls Authenticate every time, so each upload or results fetch makes two HTTP round trips.
 * The only state is the URLs and credentials, fixed at construction. Response bodies are returned
 * as raw strings without parsing.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;

namespace Safe.API
{
    public class TokenAuthenticationAdapter : IAdapter
    {
        private static readonly string POST = "POST";
        private static readonly string GET = "GET";
        private static readonly string CONTENTTYPE = "application/json";
        private static readonly string FRIENDLYNAMECOOKIE = "FriendlyName";
        private static readonly string UPLOADROSTERURL = "api/UploadRoster";
        private static readonly string UPLOADROSTERBODYFORMAT = "rosterName={0}&rosterData={1}&overwrite={2}&dateFormat={3}&rosterCategories={4}";
        private static readonly string GETRESULTSURL = "api/GetResults";
        private static readonly string GETRESULTSBODYFORMAT = "token={0}&dataKey={1}";

        /// <summary>
        /// _clientId is both the Username in upload bodies and the user part of the Basic
        /// credentials sent to the identity server.
        /// </summary>
        private Uri _webApiUrl;
        private Uri _identityUrl;
        private string _clientId;
        private string _clientSecret;

        /// <summary>
        /// A null, empty or whitespace argument throws before anything is stored, and a malformed
        /// URL throws from the Uri constructor.
        /// </summary>
        public TokenAuthenticationAdapter(string webApiUrl, string identityUrl, string clientId, string clientSecret)
        {
            if (String.IsNullOrWhiteSpace(webApiUrl))
                throw new NullReferenceException("webApiUrl");
            if (String.IsNullOrWhiteSpace(identityUrl))
                throw new NullReferenceException("identityUrl");
            if (String.IsNullOrWhiteSpace(clientId))
                throw new NullReferenceException("clientId");
            if (String.IsNullOrWhiteSpace(clientSecret))
                throw new NullReferenceException("clientSecret");

            _webApiUrl = new Uri(webApiUrl);
            _identityUrl = new Uri(identityUrl);
            _clientId = clientId;
            _clientSecret = clientSecret;

            // This static setting limits every request in the process to TLS 1.2, not just this
            // adapter's requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public string UploadRoster(string rosterName, string rosterData, string key, bool overwrite, string rosterCategories = null)
        {
            var body = new UploadRequest
            {
                RosterName = rosterName,
                RosterData = rosterData,
                RosterCategory = rosterCategories,
                Username = _clientId,
                Key = key,
                Overwrite = overwrite
            };
            // The body is Newtonsoft JSON of UploadRequest, so its keys match that class's
            // property names. DateFormat is not set here and is sent as null.
            var request = BuildRequest(UPLOADROSTERURL, POST, Newtonsoft.Json.JsonConvert.SerializeObject(body));

            return ReadDataFromResponse(request);
        }

        public string GetResults(string token, DataKey dataKey, string key)
        {
            // The token and key are URL-encoded into the query; dataKey is sent by enum name, e.g.
            // "SleepPeriods", not by number.
            var request = BuildRequest(GETRESULTSURL + "?token=" + HttpUtility.UrlEncode(token) + "&dataKey=" + dataKey.ToString() + "&key=" + HttpUtility.UrlEncode(key), GET);
            
            return ReadDataFromResponse(request);
        }

        /// <summary>
        /// Resolves actionRelativeUrl against the web API base by Uri rules: if the base path lacks
        /// a trailing slash, its last segment is replaced rather than extended.
        /// </summary>
        private HttpWebRequest BuildRequest(string actionRelativeUrl, string method, string postBody = null)
        {
            var url = new Uri(_webApiUrl, actionRelativeUrl);
            var token = Authenticate();
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.PreAuthenticate = true;
            request.Headers.Add("Authorization", "Bearer " + token);

            request.Method = method;
            // The headers and content type are set before GetRequestStream because they cannot be
            // changed once the request stream is open.
            if (!String.IsNullOrEmpty(postBody))
            {
                request.ContentType = CONTENTTYPE;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(Encoding.UTF8.GetBytes(postBody), 0, Encoding.UTF8.GetByteCount(postBody));
                }
            }
            else
            {
                // With no body the verb is forced to GET, whatever the method argument says.
                request.Method = GET;
            }

            return request;
        }

        /// <summary>
        /// Posts a client-credentials grant with a fixed scope and returns only access_token from
        /// the JSON reply.
        /// </summary>
        private string Authenticate()
        {
            // This is plain string concatenation, not Uri resolution, so the identity URL's path
            // must end with a slash for connect/token to become a new segment.
            var url = _identityUrl.AbsoluteUri + "connect/token";
            // The Basic credential is clientId, a colon and the URL-encoded secret, Base64-encoded
            // as a whole.
            var toEncode = Encoding.UTF8.GetBytes(_clientId + ":" + HttpUtility.UrlEncode(_clientSecret));
            string encodedString = Convert.ToBase64String(toEncode);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = POST;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Headers.Add("Authorization", "Basic " + encodedString);

            using (var stream = request.GetRequestStream())
            {
                var postBody = "grant_type=client_credentials&scope=vellera_safe_upload_api";
                stream.Write(Encoding.UTF8.GetBytes(postBody), 0, postBody.Length);
            }

            // GetResponse throws WebException for failure statuses, so rejected credentials
            // surface as an exception rather than as a null token.
            using (var response = request.GetResponse())
            {
                var stream = response.GetResponseStream();
                AuthResult res;
                using (var reader = new System.IO.StreamReader(stream))
                {
                    string json = reader.ReadToEnd();
                    res = Deserialize<AuthResult>(json);
                }
                stream.Close();
                return res.access_token;
            }
        }

        /// <summary>
        /// Sends the request and returns the whole body as a string. A Content-Length of zero
        /// throws NotSupportedException, while an unknown length of -1, as with chunked replies,
        /// passes and is read to the end.
        /// </summary>
        private string ReadDataFromResponse(HttpWebRequest request)
        {
            using var response = request.GetResponse() as HttpWebResponse;
            if (response == null || response.ContentLength == 0)
                throw new NotSupportedException("No response returned.");

            using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        [DataContract]
        internal class AuthResult
        {
            [DataMember]
            public string access_token { get; set; }
        }

        private static string Serialize<T>(T obj)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            serializer.WriteObject(ms, obj);
            string retVal = Encoding.UTF8.GetString(ms.ToArray());
            return retVal;
        }

        /// <summary>
        /// The instance is created only to take its runtime type for the serializer, so T needs a
        /// public parameterless constructor.
        /// </summary>
        private static T Deserialize<T>(string json)
        {
            T obj = Activator.CreateInstance<T>();
            System.IO.MemoryStream ms = new System.IO.MemoryStream(Encoding.Unicode.GetBytes(json));
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            obj = (T)serializer.ReadObject(ms);
            ms.Close();
            return obj;
        }
    }
}
