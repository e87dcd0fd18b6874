/*
 * Keeps one authenticated JSON-RPC client per ENU identifier in a static dictionary and stores
 * each session cookie as a JSON file, in one subfolder per ENU under local application data.
 * ObtainClient tries three sources in order: the cached client, then a new client given a stored
 * unexpired cookie, then a username handshake whose proof is built from SHA-1 hashes. A
 * session-info call decides whether a cached or cookie-based client is accepted, and a successful
 * handshake writes the new cookie to disk. Cookie paths must resolve inside the storage folder
 * before they are read or written.
 */
using D3.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace FiskalizujDll.Support
{
    /// <summary>
    /// Class for client managments.
    /// </summary>
    internal static class ClientManagment
    {
        /// <summary>
        /// Serves both as the key for the client's cookie indexer and as the file name of each
        /// stored cookie.
        /// </summary>
        internal static readonly string _cookieName = "obnolix.e3.session";

        /// <summary>
        /// Clients are cached by ENU identifier; an entry is overwritten when a newer client is
        /// accepted and is not removed here.
        /// </summary>
        private static Dictionary<string, JsonRpcClient> dicClient = new Dictionary<string, JsonRpcClient>();
        private static string DirectoryCookie = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiskalizujCookieStorage");

        /// <summary>
        /// Creates the folders as needed, replaces any existing file, and writes the cookie fields
        /// as UTF-8 JSON. An EnuId that resolves outside the storage folder, such as one with "..",
        /// throws ArgumentException before its subfolder is created.
        /// </summary>
        internal static void WriteCookie(string EnuId, Cookie AuthCookie)
        {
            #region Save cookies
            if (!Directory.Exists(DirectoryCookie))
            {
                Directory.CreateDirectory(DirectoryCookie);
            }

            var EnuIdDirectoryCookie = Path.Combine(DirectoryCookie, EnuId);
            var cookiePath = Path.Combine(EnuIdDirectoryCookie, ClientManagment._cookieName);
            if (!IsInsideCookieDirectory(cookiePath))
            {
                throw new ArgumentException("Invalid ENU identifier.", "EnuId");
            }

            if (!Directory.Exists(EnuIdDirectoryCookie))
            {
                Directory.CreateDirectory(EnuIdDirectoryCookie);
            }

            if (File.Exists(cookiePath))
                File.Delete(cookiePath);

            var cookieContainer = new CookieContainer();
            cookieContainer.Add(AuthCookie);

            // Errors while writing are swallowed and can leave an empty file; TryLoadCookie treats
            // a zero-length file as having no cookie.
            using (Stream stream = File.Create(cookiePath))
            {
                try
                {
                    var cookieData = new JObject
                    {
                        { "Name", AuthCookie.Name },
                        { "Value", AuthCookie.Value },
                        { "Path", AuthCookie.Path },
                        { "Domain", AuthCookie.Domain },
                        { "Expires", AuthCookie.Expires },
                        { "Secure", AuthCookie.Secure },
                        { "HttpOnly", AuthCookie.HttpOnly }
                    };
                    var bytes = Encoding.UTF8.GetBytes(cookieData.ToString());
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception) { }

            }
            #endregion
        }

        /// <summary>
        /// Returns true only when the file parses into one cookie that the container matches to
        /// urlRpc and that has not expired. CookiePath is set as soon as the path passes the folder
        /// check, even when the result is false, so the caller can delete a stale file.
        /// </summary>
        public static bool TryLoadCookie(string EnuId, string urlRpc, out Cookie AuthCookie,out string CookiePath)
        {
            AuthCookie = null;
            CookiePath = null;
            if (!Directory.Exists(DirectoryCookie))
            {
                return false;
            }

            var candidatePath = Path.Combine(DirectoryCookie, EnuId, ClientManagment._cookieName);
            if (!IsInsideCookieDirectory(candidatePath))
            {
                return false;
            }

            CookiePath = candidatePath;
            CookieContainer cookieContainer = null;
            if (File.Exists(CookiePath))
            {
                using (Stream stream = File.Open(CookiePath, FileMode.Open))
                {
                    var fi = new FileInfo(CookiePath);
                    if (fi.Length == 0)                    
                        return false;

                    // A missing field or malformed JSON makes the parse or a cast throw, and that
                    // is reported as no cookie.
                    try
                    {
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            var cookieData = JObject.Parse(reader.ReadToEnd());
                            var cookie = new Cookie((string)cookieData["Name"], (string)cookieData["Value"], (string)cookieData["Path"], (string)cookieData["Domain"])
                            {
                                Expires = (DateTime)cookieData["Expires"],
                                Secure = (bool)cookieData["Secure"],
                                HttpOnly = (bool)cookieData["HttpOnly"]
                            };
                            cookieContainer = new CookieContainer();
                            cookieContainer.Add(cookie);
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                if (cookieContainer.Count == 1)
                {
                    // GetCookies applies the cookie's domain and path to urlRpc, so a cookie
                    // stored for another host or path yields no match and the load fails.
                    var ccs = cookieContainer.GetCookies(new Uri(urlRpc));
                    if (ccs.Count == 1 && !ccs[0].Expired)
                    {
                        AuthCookie = ccs[0];
                        return true;
                    }
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Both paths are resolved to absolute form and compared case-insensitively. The appended
        /// separator makes a sibling folder such as FiskalizujCookieStorageX fail the prefix test.
        /// </summary>
        private static bool IsInsideCookieDirectory(string path)
        {
            var basePath = Path.GetFullPath(DirectoryCookie).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Public method for obtain client.
        /// </summary>
        /// <param name="urlRpc">Rpc url </param>
        internal static bool ObtainClient(string urlRpc, string EnuId, out JsonRpcClient client, out Exception ex)
        {
            // A cached client that fails the session check is dropped in favour of a fresh one.
            client = null;
            ex = null;
            if (dicClient.ContainsKey(EnuId))
            {
                client = dicClient[EnuId];
                if (ClientManagment.IsAuth(client))
                {
                    return true;
                }
            }

            client = new JsonRpcClient(urlRpc);
            #region Load Cookie if exists
            Cookie AuthCookie = null;
            // If the server rejects the loaded cookie, the handshake below runs on this same
            // client, which still carries that cookie.
            if (TryLoadCookie(EnuId, urlRpc, out AuthCookie, out var cookiePath))
            {
                client[_cookieName] = AuthCookie;

                if (ClientManagment.IsAuth(client))
                {
                    if (dicClient.ContainsKey(EnuId))
                        dicClient[EnuId] = client;
                    else
                        dicClient.Add(EnuId, client);

                    return true;
                }
            }
            else
            {
                // cookiePath is null when EnuId failed the folder check, and File.Exists returns
                // false for null, so nothing is deleted in that case.
                if (File.Exists(cookiePath))
                    File.Delete(cookiePath);
            }
            #endregion
            try
            {
                //..username handshake..
                var req = new JObject { { "method", "Auth.IdentifyUsername" }, { "params", new JObject { { "username", string.Format("{0}:invoice-portal.example", EnuId) } } } };
                // The reply to the username step, taken verbatim through ToString, becomes the
                // challenge.
                var result = client.CallSingle(req);
                var challenge = result.ToString();
                // EnuId serves both as the username prefix and as the password input to the proof.
                var proof = ClientManagment.calculateProof(string.Format("{0}:invoice-portal.example", EnuId), EnuId, challenge);

                var auth_req = new JObject { { "method", "Auth.AuthenticateUsername" }, { "params", new JObject { { "challenge", challenge }, {

                            "proof", proof }, { "persist", true } } } };
                // The result of this call is not inspected, so success means only that no
                // exception was thrown.
                result = client.CallSingle(auth_req);
                if (dicClient.ContainsKey(EnuId))
                    dicClient[EnuId] = client;
                else
                    dicClient.Add(EnuId, client);

                #region Save cookies
                // The cookie file is rewritten only if the client now holds a session cookie.
                var cc = client[ClientManagment._cookieName];
                if (cc != null)
                    ClientManagment.WriteCookie(EnuId, cc);
                #endregion

            }
            catch(Exception e)
            {
                ex = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check if client is auth
        /// </summary>
        private static bool IsAuth(JsonRpcClient client)
        {
            // Any exception from the call counts as not authenticated, and the returned session
            // info is ignored.
            var request = new JObject { { "method", "Auth.GetSessionInfo" }, { "params", new JObject { { "includeExtendedInfo", false } } } };

            try
            {
                client.CallSingle(request);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Proof = sha1hex(sha1hex(password + sha1hex(reversed username)) + challenge), where each
        /// hash runs over UTF-8 text.
        /// </summary>
        private static string calculateProof(string username, string password, string challenge)
        {
            var staticSalt = ComputeStaticSalt(username);
            var intermediateHash = ClientManagment.ComputeHexSha1Hash(password + staticSalt);
            var firstProof = ClientManagment.ComputeHexSha1Hash(intermediateHash + challenge);
            return firstProof;
        }
        
        public static string ComputeHexSha1Hash(string data)
        {
            var datab = System.Text.Encoding.UTF8.GetBytes(data);

            SHA1 sha1 = new SHA1CryptoServiceProvider();
            var hash = sha1.ComputeHash(datab);
            sha1.Clear();
            // BitConverter renders bytes as "A9-3F…"; removing the dashes and lower-casing gives
            // 40 hex characters for the 20-byte digest.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

        }

        /// <summary>
        /// Reverses the username one char at a time, so "ab:c" becomes "c:ba", and returns the
        /// SHA-1 hex of the result.
        /// </summary>
        public static string ComputeStaticSalt(string username)
        {
            char[] arr = new char[username.Length];
            int num = 0;
            for (int index = username.Length - 1; index >= 0; --index)
                arr[num++] = username[index];
            string reversedUsername = new string(arr);
            
            return ClientManagment.ComputeHexSha1Hash(reversedUsername);
        }
    }
}
