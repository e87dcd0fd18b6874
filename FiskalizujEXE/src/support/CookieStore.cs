/*
 * Keeps server session cookies in memory and in "*.cookie" JSON files, one file per session kind
 * ("interactive" or "device"), keyed by file name. The constructor loads every such file in the
 * directory. Lookups then check that the cookie's domain still fits the configured server host and
 * drop entries that do not. Setting an entry writes its file when the directory exists, and
 * removes the entry and file when the cookie is missing or expired. generateCookie signs in as a
 * device and stores the resulting cookie through the shared Instance, creating it on first use.
 */
using D3.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace FiskalizujEXE.support
{
    #region cookieStore
    /// <summary>
    /// A persistent, filesystem-based cookie store.
    /// </summary>
    /// 
    public class CookieStore
    {
        /// <summary>
        /// Name under which the session cookie is read from the JSON-RPC client after sign-in.
        /// </summary>
        public const string SessionCookieName = "obnolix.e3.session";

        /// <summary>
        /// When this directory does not exist, nothing is loaded and SetSessionCookie keeps entries
        /// in memory only.
        /// </summary>
        private readonly string _dir;

        /// <summary>
        /// Shared store. generateCookie creates it from config.AuthCookiePath when it is still
        /// null.
        /// </summary>
        public static CookieStore Instance { get; set; }

        /// <summary>
        /// Guards _cookiesByName and the file writes. ValidateLocked relies on its callers already
        /// holding it.
        /// </summary>
        private readonly object _lock = new object();

        // Key: cookie file name without extension ("interactive" or "device")
        private readonly Dictionary<string, CookieInfo> _cookiesByName = new Dictionary<string, CookieInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each file must be valid JSON, or JObject.Parse throws out of the constructor. Missing
        /// fields give null cookie parts, and "(unknown)" for the username and organization.
        /// </summary>
        public CookieStore(string dir)
        {
            _dir = dir;

            if (_dir != null && Directory.Exists(_dir))
            {
                var jsonFiles = Directory.GetFiles(_dir, "*.cookie");
                foreach (var file in jsonFiles)
                {
                    var j = JObject.Parse(File.ReadAllText(file));

                    string name = (string)j["name"];
                    string value = (string)j["value"];
                    string path = (string)j["path"];
                    string domain = (string)j["domain"];
                    string username = (string)j["username"];
                    var lastRequest = (DateTime?)j["last-request"];
                    string organizationTitle = (string)j["organization.title"];


                    // Example: "Device.cookie" gives key "device". Any other name is stored as a
                    // non-interactive entry under its own key, but the Find methods look up only
                    // "interactive" and "device". Dictionary.Add throws if two files give the same
                    // key.
                    string key = Path.GetFileNameWithoutExtension(file).Trim().ToLowerInvariant();
                    var isInteractive = String.Equals(key, "interactive");
                    var info = new CookieInfo
                    {
                        IsInteractive = isInteractive,
                        Username = username ?? "(unknown)",
                        OrganizationTitle = organizationTitle ?? "(unknown)",
                        LastRequest = lastRequest,
                        Cookie = new Cookie(name, value, path, domain)
                    };

                    _cookiesByName.Add(key, info);
                }
            }
        }

        /// <summary>
        /// One stored session. IsInteractive decides the key and file ("interactive" or "device")
        /// it is saved under.
        /// </summary>
        public class CookieInfo
        {
            public bool IsInteractive { get; set; }
            public string Username { get; set; }
            public string OrganizationTitle { get; set; }
            public DateTime? LastRequest { get; set; }
            public Cookie Cookie { get; set; }
        }
        // Returns null if there is no valid cookie
        private CookieInfo ValidateLocked(CookieInfo info, string type)
        {
            // The leading dot is removed, so ".example.com" is compared as "example.com". Server
            // host "api.example.com" ends with it and the entry is kept. Host "example.org" does
            // not, and the entry is removed from memory only, while its file stays. An empty
            // domain, or a server string that is not an absolute URI, returns the entry unchecked.
            string targetDomain = info.Cookie.Domain?.TrimStart('.');
            if (!string.IsNullOrEmpty(targetDomain))
            {
                string server = $"{Program.config.ServerDomain}{Program.config.ServerDirectory}";
                if (!string.IsNullOrEmpty(server) && Uri.TryCreate(server, UriKind.Absolute, out Uri serverURI))
                {
                    var serverHost = serverURI.GetComponents(UriComponents.Host, UriFormat.Unescaped);
                    // Allow subdomains of the cookie's domain
                    if (!serverHost.EndsWith(targetDomain, StringComparison.OrdinalIgnoreCase))
                    {
                        // The cookie has the wrong domain
                        _cookiesByName.Remove(type);
                        return null;
                    }
                }
            }
            return info;
        }


        public CookieInfo FindInteractiveSessionCookie()
        {
            lock (_lock)
            {
                if (_cookiesByName.TryGetValue("interactive", out CookieInfo info))
                {
                    return ValidateLocked(info, "interactive");
                }
            }
            return null;
        }
        public CookieInfo FindDeviceSessionCookie()
        {
            lock (_lock)
            {
                if (_cookiesByName.TryGetValue("device", out CookieInfo info))
                {
                    return ValidateLocked(info, "device");
                }
            }
            return null;
        }

        /// <summary>
        /// Both setters behave the same way. The key comes from info.IsInteractive and not from
        /// which setter is called, so the device setter given an interactive entry stores it as
        /// interactive.
        /// </summary>
        public void SetInteractiveSessionCookie(CookieInfo info)
        {
            SetSessionCookie(info);
        }

        public void SetDeviceSessionCookie(CookieInfo info)
        {
            SetSessionCookie(info);
        }

        /// <summary>
        /// Removes the in-memory entry for the kind given by info.IsInteractive and, when asked,
        /// its file. A missing file is not an error.
        /// </summary>
        public void RemoveSessionCookie(CookieInfo info, bool deletePhysically)
        {
            if (info == null) return;

            string type = info.IsInteractive ? "interactive" : "device";
            string path = Path.Combine(_dir, type + ".cookie");

            lock (_lock)
            {
                _cookiesByName.Remove(type);
                if (deletePhysically)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
            }
        }

        private void SetSessionCookie(CookieInfo info)
        {
            // A null or expired cookie clears both the entry and its file instead of being stored.
            if (info.Cookie == null || info.Cookie.Expired)
            {
                RemoveSessionCookie(info, true);
            }
            else
            {
                string type = info.IsInteractive ? "interactive" : "device";
                string path = Path.Combine(_dir, type + ".cookie");
                lock (_lock)
                {
                    // Memory is updated even when the directory is missing, so later lookups in
                    // this run still see the cookie.
                    _cookiesByName[type] = info;
                    if (Directory.Exists(_dir))
                    {
                        JObject j = new JObject
                        {
                            ["name"] = info.Cookie.Name,
                            ["value"] = info.Cookie.Value,
                            ["path"] = info.Cookie.Path,
                            ["domain"] = info.Cookie.Domain
                        };
                        // An empty username or organization is left out of the file, and the
                        // constructor then reads "(unknown)" for it.
                        if (!string.IsNullOrEmpty(info.Username))
                        {
                            j["username"] = info.Username;
                        }
                        if (!string.IsNullOrEmpty(info.OrganizationTitle))
                        {
                            j["organization.title"] = info.OrganizationTitle;
                        }
                        if (info.LastRequest.HasValue)
                        {
                            // The value is formatted as is, with a literal Z and no conversion.
                            // generateCookie supplies DateTime.UtcNow, which matches that.
                            j["last-request"] = info.LastRequest.HasValue ? info.LastRequest.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") : (string)null;
                        }
                        // Overwrites the previous file of the same kind.
                        File.WriteAllText(path, j.ToString(Newtonsoft.Json.Formatting.Indented));
                    }
                }
            }
        }

        /// <summary>
        /// Signs in by challenge and proof using "EnuId:ServiceName" as the username, and stores
        /// session info from the returned cookie as the device cookie in the store at
        /// AuthCookiePath. A failure is reported and does not stop the caller.
        /// </summary>
        public static void generateCookie()
        {
            // Replaces Program.JsonRpcClient, including the one Main set for "register", with a
            // client at ServerDomain + ServerDirectory + "/json.rpc". The session cookie is read
            // back from this client.
            Program.JsonRpcClient = new D3.Client.JsonRpcClient(Program.config.ServerDomain +Program.config.ServerDirectory + "/json.rpc");

            string username;

            try
            {
                // Example: EnuId "abc" and ServiceName "svc" give "abc:svc".
                username = $"{Program.config.EnuId}:{Program.config.ServiceName}";

                // First step: the server answers the username with a challenge string.
                string challenge = (string)Program.JsonRpcClient.CallSingle("Auth.IdentifyUsername", new Dictionary<string, object>()
                {
                        { "username", username },
                });

                // Each sign-in uses a fresh random nonce, which goes into the proof together with
                // the username and the challenge.
                string nonce = Guid.NewGuid().ToString();
                var data = (JObject)Program.JsonRpcClient.CallSingle("Auth.AuthenticateUsername", new Dictionary<string, object>() {
                        { "challenge", challenge },
                        { "proof", Auth.ComputeProof(username, nonce, challenge) },
                        { "persist", true },
                        { "returnSessionInfo", true }
                    });
                // Marked non-interactive, so it is stored under "device". If the client's cookie
                // is null or expired, SetSessionCookie removes the device entry and file instead.
                CookieStore.CookieInfo info = new CookieStore.CookieInfo()
                {
                    IsInteractive = false,
                    Username = username,
                    OrganizationTitle = (string)data["organization.title"],
                    LastRequest = DateTime.UtcNow,
                    Cookie = Program.JsonRpcClient[SessionCookieName]
                };
                Instance = Instance ?? new CookieStore(Program.config.AuthCookiePath);
                Instance.SetDeviceSessionCookie(info);
            }
            catch (Exception ex)
            {
                // The error is reported and the caller goes on, so in the register flow argument
                // parsing and the request still run afterwards.
                MessageService.GenerateErrorResponse("Dl;ERROR;" + ex.Message);
            }
        }
        #endregion
    }

}
