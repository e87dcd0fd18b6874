// Stand-in for the maker's D3.Client library, which no registry serves: a JSON-RPC 2.0 client over
// HTTP POST with only the members that FiskalizujDll and FiskalizujEXE call.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace D3.Client
{
    public class JsonRpcClient
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private readonly Uri _url;
        private readonly CookieContainer _cookies = new CookieContainer();
        private int _id;

        public JsonRpcClient(string url)
        {
            _url = new Uri(url);
        }

        /// <summary>
        /// The cookies of this client for its url, sent with every call. A cookie that is set is
        /// kept for the url's host, so that one the server sets under the same name replaces it.
        /// </summary>
        public Cookie this[string name]
        {
            get { return _cookies.GetCookies(_url)[name]; }
            set { _cookies.Add(_url, new Cookie(name, value.Value, value.Path) { Expires = value.Expires }); }
        }

        public JToken CallSingle(string method, Dictionary<string, object> parameters)
        {
            return CallSingle(new JObject { { "method", method }, { "params", JObject.FromObject(parameters) } });
        }

        /// <summary>
        /// Posts the request (method and params) and returns its result; an error answer throws
        /// with the error's message.
        /// </summary>
        public JToken CallSingle(JObject request)
        {
            var body = new JObject(request) { ["jsonrpc"] = "2.0", ["id"] = ++_id };
            var http = (HttpWebRequest)WebRequest.Create(_url);
            http.Method = "POST";
            http.ContentType = "application/json";
            http.CookieContainer = _cookies;
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            using (var stream = http.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            JObject answer;
            using (var response = http.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                answer = JsonConvert.DeserializeObject<JObject>(reader.ReadToEnd(), Settings);
            }

            if (answer["error"] is JObject error)
            {
                throw new Exception((string)error["message"]);
            }

            return answer["result"];
        }
    }
}
