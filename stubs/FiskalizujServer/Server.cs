// Stand-in for the fiscalisation service, which can't be had here: a JSON-RPC 2.0 server on
// HttpListener at <prefix>fiskalizuj/json.rpc that signs in by challenge and proof, keeps its sessions
// in memory, and answers FiskalizujMeIC and FiskalizujMeRegisterCashDeposit with what it parsed, an
// id and a code of its own. It fiscalises nothing. Start: mono FiskalizujServer.exe [prefix]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FiskalizujServer
{
    public class Server : IDisposable
    {
        private const string CookieName = "obnolix.e3.session";
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private static readonly string[] Modes = { "DEMO", "DEV", "TEST", "PROD" };
        private static readonly string[] TypesOfRequest = { "invoice", "invoices", "invoicesum", "invoicec", "invoiceb" };
        private static readonly string[] DepositOperations = { "INITIAL", "WITHDRAW" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        // challenge -> username, until it is used
        private readonly Dictionary<string, string> _challenges = new Dictionary<string, string>();
        // session cookie value -> session info
        private readonly Dictionary<string, JObject> _sessions = new Dictionary<string, JObject>();

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            using (new Server(prefix))
            {
                Console.WriteLine("Listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public Server(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/fiskalizuj/json.rpc"))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            JToken id = null;
            JObject answer;
            try
            {
                JObject request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    request = JsonConvert.DeserializeObject<JObject>(reader.ReadToEnd(), Settings);
                }

                id = request["id"];
                var result = Call((string)request["method"], request["params"] as JObject ?? new JObject(), context);
                answer = new JObject { { "jsonrpc", "2.0" }, { "result", result }, { "id", id } };
            }
            catch (Exception ex)
            {
                answer = new JObject { { "jsonrpc", "2.0" }, { "error", new JObject { { "code", -32000 }, { "message", ex.Message } } }, { "id", id } };
            }

            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private JToken Call(string method, JObject p, HttpListenerContext context)
        {
            switch (method)
            {
                case "Auth.IdentifyUsername":
                    var challenge = Guid.NewGuid().ToString("N");
                    lock (_lock) _challenges[challenge] = (string)p["username"];
                    return challenge;
                case "Auth.AuthenticateUsername":
                    return Authenticate(p, context.Response);
                case "Auth.GetSessionInfo":
                    return Session(context.Request);
                case "AutoUpdate.GetVersion":
                    if ((string)p["id"] != "fiskalizuj")
                        throw new Exception("Unknown application: " + p["id"]);
                    return Assembly.GetExecutingAssembly().GetName().Version.ToString();
                case "Extension.Execute":
                    Session(context.Request);
                    var args = p["args"] as JObject ?? new JObject();
                    switch ((string)p["extension"])
                    {
                        case "FiskalizujMeIC":
                            return RegisterInvoice(args);
                        case "FiskalizujMeRegisterCashDeposit":
                            return RegisterCashDeposit(args);
                    }
                    throw new Exception("Unknown extension: " + p["extension"]);
            }

            throw new Exception("Method not found: " + method);
        }

        /// <summary>
        /// Takes a challenge that it issued once; the proof must be there, but no password is known
        /// here to check it against.
        /// </summary>
        private JToken Authenticate(JObject p, HttpListenerResponse response)
        {
            string username;
            lock (_lock)
            {
                var challenge = (string)p["challenge"] ?? "";
                if (!_challenges.TryGetValue(challenge, out username))
                    throw new Exception("Unknown or used challenge.");
                _challenges.Remove(challenge);
            }

            if (string.IsNullOrEmpty((string)p["proof"]))
                throw new Exception("Proof is missing.");

            var value = Guid.NewGuid().ToString("N");
            var info = new JObject { { "username", username }, { "organization.title", "Stand-in organization" } };
            lock (_lock) _sessions[value] = info;

            var cookie = CookieName + "=" + value + "; Path=/";
            if ((bool?)p["persist"] == true)
                cookie += "; Expires=" + DateTime.UtcNow.AddDays(30).ToString("R");
            response.AppendHeader("Set-Cookie", cookie);

            return (bool?)p["returnSessionInfo"] == true ? (JToken)info : true;
        }

        private JObject Session(HttpListenerRequest request)
        {
            var cookie = request.Cookies[CookieName];
            lock (_lock)
            {
                if (cookie != null && _sessions.TryGetValue(cookie.Value, out var info))
                    return info;
            }

            throw new Exception("Not signed in.");
        }

        private static JObject RegisterInvoice(JObject args)
        {
            var mode = OneOf(Modes, args, "Mode");
            var type = OneOf(TypesOfRequest, args, "TypeOfRequest");
            var value = (string)args["Value"];
            if (string.IsNullOrEmpty(value))
                throw new Exception("Value is missing.");
            var qrSize = (int?)args["QRS"] ?? 3;
            if (qrSize < 1)
                throw new Exception("QRS must be 1 or more.");

            var result = Parse((string)args["Format"], value);
            result["Mode"] = mode;
            result["TypeOfRequest"] = type;
            result["IdOfInvoice"] = Guid.NewGuid().ToString();
            result["Code"] = Hash(mode + type + value);
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(result["IdOfInvoice"] + ";" + result["Code"], QRCodeGenerator.ECCLevel.M))
            {
                result["QrCodeBase64"] = Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(qrSize));
            }

            return result;
        }

        private static JObject RegisterCashDeposit(JObject args)
        {
            var data = args["RegisterData"] as JObject;
            if (data == null)
                throw new Exception("RegisterData is missing.");
            OneOf(DepositOperations, data, "DepoOperacija");
            var amount = data["DepoIznosGot"];
            if (amount == null || (amount.Type != JTokenType.Float && amount.Type != JTokenType.Integer) || (double)amount < 0)
                throw new Exception("DepoIznosGot must be a number of 0 or more.");
            if (!DateTime.TryParse((string)data["DepoDatVrijProm"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
                throw new Exception("DepoDatVrijProm is not a date.");

            var result = new JObject { { "EnuId", args["EnuId"] }, { "Mode", args["Mode"] } };
            result.Merge(data);
            result["DepoCode"] = Guid.NewGuid().ToString();
            return result;
        }

        private static string OneOf(string[] allowed, JObject args, string name)
        {
            var value = (string)args[name];
            if (!allowed.Contains(value))
                throw new Exception(name + " must be one of " + string.Join(", ", allowed) + ".");
            return value;
        }

        /// <summary>
        /// JSON: an object; TXT: key;value lines; CSV: a header line and a value line.
        /// </summary>
        private static JObject Parse(string format, string value)
        {
            var lines = value.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim() != "").ToArray();
            switch (format)
            {
                case "JSON":
                    try
                    {
                        return JsonConvert.DeserializeObject<JObject>(value, Settings) ?? throw new Exception("empty");
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Value is not a JSON object: " + ex.Message);
                    }
                case "TXT":
                    var txt = new JObject();
                    foreach (var line in lines)
                    {
                        var at = line.IndexOf(';');
                        if (at < 1)
                            throw new Exception("Value line is not key;value: " + line);
                        txt[line.Substring(0, at)] = line.Substring(at + 1);
                    }
                    return txt;
                case "CSV":
                    var keys = lines.FirstOrDefault()?.Split(';');
                    var values = lines.Skip(1).FirstOrDefault()?.Split(';');
                    if (lines.Length != 2 || keys.Length != values.Length)
                        throw new Exception("Value is not a CSV header line and value line of the same length.");
                    var csv = new JObject();
                    for (var i = 0; i < keys.Length; i++)
                        csv[keys[i]] = values[i];
                    return csv;
            }

            throw new Exception("Format must be one of JSON, TXT, CSV.");
        }

        private static string Hash(string content)
        {
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
            }
        }
    }
}
