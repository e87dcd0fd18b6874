/*
 * Init builds a Config from appSettings through Get, then derives the full server URL, the
 * JSON-RPC endpoint, the cookie file path and a browser executable name from the raw values. It
 * checks, in order, that ServerDomain is set, that the config file exists and that the response
 * folder exists. Each failed check prints a message and ends the process with
 * Environment.Exit(-1). It reads Program.cmdArgs, so that field must be set before the call, and
 * it takes the default cookie name from CookieStore.SessionCookieName.
 */
using System;
using System.Configuration;
using System.IO;

namespace FiskalizujEXE.support
{
    /// <summary>
    /// Settings read from appSettings, with URLs and paths derived from them. Only Init creates an
    /// instance.
    /// </summary>
    public sealed class Config
    {
        public string ResponseLogLevel { get; private set; }
        public string ResponsePath { get; set; }
        public bool SaveToFile { get; set; }
        public string ServiceName { get; set; }
        public string ServerDomain { get; private set; }
        public string ServerDirectory { get; private set; }
        public string ServerUrl { get; private set; }
        /// <summary>
        /// Stays empty until the ServerDomain branch of Init builds it, and it always ends in
        /// "json.rpc" once built.
        /// </summary>
        public string ServerJsonRpcUrl { get; private set; }
        public string ServerProxy { get; private set; }
        public int RequestTimeout { get; set; }
        /// <summary>
        /// After Init this holds a full file path made of the cookie folder plus the cookie name,
        /// not just a folder.
        /// </summary>
        public string AuthCookiePath { get; private set; }
        public string AuthCookieName { get; private set; }
        public string DeprecatedAuthCookiePath { get; private set; }
        public string DeprecatedAuthCookieName { get; private set; }
        /// <summary>
        /// Known names are turned into an executable name by Init. Any other value keeps the text
        /// from config.
        /// </summary>
        public string Browser { get; private set; }
        public string ResponseEncoding { get; private set; }
        public string UsernameCfg { get; private set; }
        public string PasswordCfg { get; private set; }
        public bool AutoUpdate { get; private set; }
        public bool AutoUpdateOverride { get; private set; }
        public bool WriteToConsole { get; set; }
        public string AttachmentListPath { get; private set; }
        public string EnuId { get; private set; }
        public string Format { get; set; }
        public string ResponseFormat { get; set; }

        /// <summary>
        /// Callers get a fully derived instance, or the process exits inside this method.
        /// </summary>
        public static Config Init()
        {
            // ServerUrl starts as a copy of ServerDomain and gets Directory appended below. EnuId,
            // Format and ResponseFormat have no default and stay null when absent from config.
            Config s = new Config
            {
                ResponseLogLevel = Get("ResponseLogLevel", "basic"),
                ResponsePath = Get("ResponsePath", "STResponse.txt"),
                ServiceName = Get("ServiceName", ""),
                ServerDomain = Get("ServerDomain", ""),
                ServerDirectory = Get("Directory", ""),
                ServerUrl = Get("ServerDomain", ""),
                ServerJsonRpcUrl = "",
                ServerProxy = Get("ServerProxy", ""),
                RequestTimeout = Get("requestTimeout", 100000),
                AuthCookiePath = Get("AuthCookiePath", ""),
                AuthCookieName = Get("AuthCookieName", CookieStore.SessionCookieName),
                DeprecatedAuthCookiePath = Get("AuthCookiePath", ""),
                DeprecatedAuthCookieName = "obnolix.e2.session",
                Browser = Get("Browser", "chrome"),
                ResponseEncoding = Get("ResponseEncoding", "utf-8"),
                UsernameCfg = Get("UserName", ""),
                PasswordCfg = Get("Password", ""),
                AutoUpdate = Get("AutoUpdate", false),
                AutoUpdateOverride = Get("AutoUpdateOverride", false),
                EnuId = Get<string>("EnuId"),
                SaveToFile = false,
                WriteToConsole = false
            };

            // An empty string in config is already handled by Get, which returns the default, so
            // these checks only pick up non-empty values.
            if (!(Get<string>("ServiceName") is null) && Get<string>("ServiceName") != "")
                s.ServiceName = Get<string>("ServiceName");

            // Format and ResponseFormat are only assigned here, so a missing key leaves them null.
            // Program.HandleData later turns a null or empty ResponseFormat into "JSON".
            if (!(Get<string>("Format") is null) && Get<string>("Format") != "")
                s.Format = Get<string>("Format");

            if (!(Get<string>("ResponseFormat") is null) && Get<string>("ResponseFormat") != "")
                s.ResponseFormat = Get<string>("ResponseFormat");

            // Nothing below can build a URL without a domain, so this check runs before the URL
            // steps.
            if (string.IsNullOrEmpty(s.ServerDomain))
            {
                Console.Write("Server domain can not be empty!");
                Environment.Exit(-1);
            }
            else
            {
                if (!string.IsNullOrEmpty(s.ServerUrl) && !s.ServerUrl.EndsWith("/", StringComparison.Ordinal) && !Get("Directory", "").StartsWith("/", StringComparison.Ordinal))
                {
                    s.ServerUrl += "/";
                }
                s.ServerUrl += Get("Directory", "");
                if (!string.IsNullOrEmpty(s.ServerUrl) && !s.ServerUrl.EndsWith("/", StringComparison.Ordinal))
                {
                    s.ServerUrl += "/";
                }

                s.ServerJsonRpcUrl = s.ServerDomain;
                if (!s.ServerDomain.EndsWith("/", StringComparison.Ordinal))
                {
                    s.ServerJsonRpcUrl += "/";
                }
                // Slashes around Directory are removed, so "/a/b/" becomes "a/b", and the
                // endpoint ends up as "<domain>/<dir>/json.rpc".
                s.ServerJsonRpcUrl += Get("Directory", "").Trim('/');

                if (!string.IsNullOrEmpty(s.ServerJsonRpcUrl) && !s.ServerJsonRpcUrl.EndsWith("/", StringComparison.Ordinal))
                {
                    s.ServerJsonRpcUrl += "/";
                }
                s.ServerJsonRpcUrl += "json.rpc";
            }

            // The default folder is the Cookies folder under the user's roaming application data.
            if (string.IsNullOrEmpty(s.AuthCookiePath))
            {
                s.AuthCookiePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Cookies\\"; //"%appdata%\\cookies\\"
            }
            // The trailing backslash is needed so that the cookie name appended below lands inside
            // the folder rather than being glued onto the folder name.
            if (!s.AuthCookiePath.EndsWith("\\"))
            {
                s.AuthCookiePath += "\\";
            }
            // This is taken from the folder before the cookie name is appended below.
            s.DeprecatedAuthCookiePath = $"{s.AuthCookiePath}obnolix.e2.session";

            if (string.IsNullOrEmpty(s.AuthCookieName))
            {
                s.AuthCookiePath += CookieStore.SessionCookieName;
            }
            else
            {
                // AuthCookieName falls back to CookieStore.SessionCookieName through Get. With the
                // default folder and no name set, the path ends in "\Cookies\obnolix.e3.session".
                s.AuthCookiePath += s.AuthCookieName;
            }

            // The config file check runs only after every setting has already been read through
            // ConfigurationManager.
            if (!FileManager.CheckIfConfigExists())
            {
                Console.Write("Config file doesn't exist!");
                Environment.Exit(-1);
            }
       
            if (string.IsNullOrEmpty(s.ResponsePath))
            {
                s.ResponsePath = "FIResponse.txt";

            }
            else
            {
                // Removes the last backslash segment to get the folder part, for example
                // "C:\r\out.txt" gives "C:\r\".
                string responseDirectory = s.ResponsePath.Substring(0, s.ResponsePath.LastIndexOf('\\') + 1);
                // A bare file name such as "STResponse.txt" has no backslash. LastIndexOf then
                // returns -1, the substring is empty, the folder check is skipped, and the file is
                // written relative to the working directory.
                if (!string.IsNullOrEmpty(responseDirectory) && !Directory.Exists(responseDirectory))
                {
                    Console.WriteLine("Given path to response file doesn't exist!");
                    Environment.Exit(-1);
                }
            }

            // Names are compared without regard to case, so "Chrome" and "CHROME" both become
            // "chrome.exe". An unlisted value such as "edge" is left unchanged.
            if (string.Equals(s.Browser, "ie", StringComparison.OrdinalIgnoreCase))
            {
                s.Browser = "iexplore.exe";
            }
            else if (string.Equals(s.Browser, "chrome", StringComparison.OrdinalIgnoreCase))
            {
                s.Browser = "chrome.exe";
            }
            else if (string.Equals(s.Browser, "mozilla", StringComparison.OrdinalIgnoreCase) || string.Equals(s.Browser, "firefox", StringComparison.OrdinalIgnoreCase))
            {
                s.Browser = "firefox.exe";
            }
            else if (string.Equals(s.Browser, "opera", StringComparison.OrdinalIgnoreCase))
            {
                s.Browser = "opera.exe";
            }

            // Program.cmdArgs must already be set before Init runs, which Main takes care of.
            if (Program.cmdArgs.console || Program.cmdArgs.stdout)
            {
                s.WriteToConsole = true;
            }

            return s;
        }

        /// <summary>
        /// Reads one appSettings key. Missing or empty values return the default. An int that fails
        /// to parse throws, and bool accepts only "true" or "1" in any case.
        /// </summary>
        private static T Get<T>(string key, T defaultValue = default(T))
        {
            // The AppSettings indexer returns null for a missing key, and the next check treats
            // that the same as an empty value.
            string valueString = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(valueString))
            {
                return defaultValue;
            }

            Type t = typeof(T);

            // Strings are returned without trimming. Every other type is trimmed first, so " 5000
            // " parses as 5000.
            if (t == typeof(string))
            {
                return (T)(object)valueString;
            }

            valueString = valueString.Trim();

            if (t == typeof(int))
            {
                // A parse error such as "100s" is not caught here and propagates out of Init.
                return (T)(object)int.Parse(valueString);
            }
            else if (t == typeof(bool))
            {
                // Any other text, for example "yes", yields false rather than an error.
                return (T)(object)(string.Equals(valueString, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(valueString, "1", StringComparison.OrdinalIgnoreCase));
            }
            else if (t.IsEnum)
            {
                // Enum names are matched without regard to case. An unknown name throws
                // ArgumentException.
                return (T)Enum.Parse(t, valueString, true);
            }

            // Any type other than string, int, bool or an enum, for example double, reaches this
            // throw.
            throw new NotImplementedException(string.Format("Conversion from String to {0} is not implemented.", t.Name));
        }
    }
}
