/*
 * Parses the command-line arguments into properties and, along the way, sets output and timeout
 * options on Program.config. The flags /console, /stdout and /debug are applied first. Then every
 * argument is matched by prefix (F#, S#, QRF#, QRS#, QRP#, DT#, RF#), so when a prefix repeats the
 * last one wins. For "register" the constructor also signs in through CookieStore.generateCookie
 * and then sends the cash-deposit request, leaving its response in Program.sb. For invoice
 * commands it only fills the fields HandleData reads. Most errors are reported through
 * MessageService and parsing continues with the next argument.
 */
using D3.Client;
using FiskalizujDll;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace FiskalizujEXE.support
{
    public class CmdArgs
    {
        /// <summary>
        /// First argument lower-cased with dashes removed, e.g. "INVOICE-B" becomes "invoiceb".
        /// </summary>
        public string demandType { get; set; }
        public string mode { get; set; }
        public string filePath { get; set; }
        public string fileType { get; set; }
        /// <summary>
        /// Data payload as text: the file contents from F#, or inline text from S#.
        /// </summary>
        public string optParam { get; set; }
        public bool console { get; set; }
        public bool stdout { get; set; }
        public bool debug { get; set; }
        public bool createQr { get; set; }
        public int qrSize { get; set; }
        public string qrFormat { get; set; }
        public string qrPath { get; set; }

        public CmdArgs()
        {

        }

        public CmdArgs(string[] args)
        {
            // Defaults before the flags are read: write to a file and not to the console.
            // ValidateParams may change both.
            Program.config.WriteToConsole = false;
            Program.config.SaveToFile = true;

            if (args[0].Equals("register"))
            {
                // Sign-in happens before any argument is read, so options given on the command
                // line do not affect it.
                CookieStore.generateCookie();

                ValidateParams(new HashSet<string>(args));
                
                foreach (string arg in args)
                {
                    ValidateArgs(arg);
                }

                registerRequest();
            }
            else
            {
                demandType = args[0].ToLower().Replace("-", "");
                mode = args[1].ToUpper();
                createQr = false;
                // QR defaults are no image, folder "Response/", size 3 and PNG. QRP#, QRS# and
                // QRF# override them.
                qrPath = @"Response/";
                qrSize = 3;
                qrFormat = "PNG";

                ValidateParams(new HashSet<string>(args));

                // Every argument passes through here, including the command and the mode, which
                // match no prefix.
                foreach (string arg in args)
                {
                    ValidateArgs(arg);
                }
            }
        }

        public CmdArgs(string demandType, string mode, string filePath, string fileType, string optParam, bool console, bool stdout, bool debug, bool createQr, int qrSize, string qrFormat, string qrPath)
        {
            this.demandType = demandType;
            this.mode = mode;
            this.filePath = filePath;
            this.fileType = fileType;
            this.optParam = optParam;
            this.console = console;
            this.stdout = stdout;
            this.debug = debug;
            this.createQr = createQr;
            this.qrSize = qrSize;
            this.qrFormat = qrFormat;
            this.qrPath = qrPath;
        }

        /// <summary>
        /// Flags are checked in a fixed order, so with several flags the later one wins for each
        /// setting. "/console /stdout" gives console output without a file, and adding "/debug"
        /// turns the file back on.
        /// </summary>
        private void ValidateParams(ICollection<string> p)
        {
            if (p.Contains("/console"))
            {
                console = true;

                Program.config.WriteToConsole = true;
                Program.config.SaveToFile = true;
            }

            if (p.Contains("/stdout"))
            {
                stdout = true;

                Program.config.WriteToConsole = true;
                Program.config.SaveToFile = false;
            }
            if (p.Contains("/debug"))
            {
                debug = true;

                Program.config.SaveToFile = true;
            }
        }

        /// <summary>
        /// Prefixes are matched with StartsWith, so "QRF#" does not count as "F#", and each
        /// argument matches at most one branch.
        /// </summary>
        private void ValidateArgs(string p)
        {
            if (p.StartsWith("F#"))
            {
                try
                {
                    // Only the text between the first and second '#' is used, and an empty path is
                    // ignored without error. Example: "F#data/inv.json" gives filePath
                    // "data/inv.json", fileType "JSON" and the file's text as optParam.
                    if (!p.Split('#')[1].Trim().Equals(""))
                    {
                        filePath = p.Split('#')[1].Trim();
                        fileType = Path.GetExtension(this.filePath).ToUpper().Replace(".", "");

                        if (Const.FileTypes.Contains(fileType))
                        {
                            if (File.Exists(filePath))
                            {
                                optParam = File.ReadAllText(filePath);
                            }
                            else
                            {
                                // A missing file is reported, while fileType stays set and
                                // optParam keeps its earlier value.
                                MessageService.GenerateErrorResponse("Dl;ERROR;File " + filePath + " does not exist!");
                            }

                        }
                        else
                        {
                            MessageService.GenerateErrorResponse("Dl;ERROR;Not valid file type. Valid types are TXT, CSV, JSON .");
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR;" + ex.Message);
                    return;
                }
   
            }

            if (p.StartsWith("S#"))
            {
                // Format is "S#TYPE#data", and TYPE must be upper case as listed in
                // Const.FileTypes. optParam is set before the type check. Example:
                // "S#TXT#Mode;TEST\nDepoOperacija;INITIAL" sets fileType TXT and turns each
                // literal backslash-n into a real line break.
                optParam = p.Split('#')[2].Trim();

                if (Const.FileTypes.Contains(p.Split('#')[1].Trim()))
                {
                    fileType = p.Split('#')[1].Trim();
                    optParam = optParam.Replace("\\n", Environment.NewLine);
                    
                }
                else
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR;Not valid file type. Valid types are TXT, CSV, JSON .");
                    return;
                }
            }

            // QR parameters

            if (p.StartsWith("QRF#"))
            {
                // Upper-cased first, so "QRF#jpg" gives JPG. An unknown format falls back to PNG
                // without an error.
                qrFormat = p.Split('#')[1].Trim().ToUpper();
                if (!Const.QrFileTypes.Contains(qrFormat))
                {
                    qrFormat = "PNG";
                }
            }
            if (p.StartsWith("QRS#"))
            {
                try
                {
                    // A non-number is reported and qrSize keeps its earlier value (3 for invoice
                    // commands).
                    qrSize = Int32.Parse(p.Split('#')[1].Trim());
                }
                catch (Exception ex)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR;" + ex.Message);
                    return;
                }
            }
            if (p.StartsWith("QRP#"))
            {
                // "true" enables images in the default folder, resolved to a full path. "false"
                // turns them off. Any other value is a folder that also enables them. Because
                // CheckAndCreateDirectory drops the last segment, "QRP#out/qr/" gives folder
                // out\qr, while "QRP#out/qr" gives out.
                if (p.Split('#')[1].Trim().Equals("true"))
                {
                    createQr = true;
                    qrPath = FileManager.CheckAndCreateDirectory(qrPath);
                }
                else if (p.Split('#')[1].Trim().Equals("false"))
                {
                    createQr = false;
                }
                else
                {
                    try
                    {
                        qrPath = FileManager.CheckAndCreateDirectory(p.Split('#')[1].Trim());
                        createQr = true;
                    }
                    catch (Exception ex)
                    {
                        MessageService.GenerateErrorResponse("Dl;ERROR;" + ex.Message);
                        return;
                    }
                }
            }

            if (p.StartsWith("DT#"))
            {
                try
                {
                    // Sets the request timeout that HandleData passes to RegisterInvoice. A
                    // non-number is reported and the configured value stays.
                    Program.config.RequestTimeout = Int32.Parse(p.Split('#')[1].Trim());
                }
                catch (Exception ex)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR;" + ex.Message);
                    return;
                }
            }

            if (p.StartsWith("RF#"))
            {
                try
                {
                    // Example: "RF#C:\data\logs\" gives folder "C:\data\logs" and ResponsePath
                    // "C:\data\logs\STResponse.txt". Without the trailing separator, "logs" would
                    // be dropped.
                    string pathToSTResponse = FileManager.CheckAndCreateDirectory(p.Split('#')[1].Trim());

                    if (!pathToSTResponse.Equals(""))
                    {
                        // Both the new folder and the previous ResponsePath are written to
                        // standard error, apart from the normal response output.
                        Console.Error.WriteLine(pathToSTResponse);
                        Console.Error.WriteLine(Program.config.ResponsePath);

                        Program.config.ResponsePath = pathToSTResponse + @"\STResponse.txt";
                    }
                    else
                    {
                        MessageService.GenerateErrorResponse("Dl;ERROR;Given Path for RF is not valid : " + pathToSTResponse);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    MessageService.GenerateErrorResponse("Dl;ERROR;" + ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Builds an Extension.Execute call for the cash-deposit extension from optParam, which
        /// must be JSON or TXT. CSV, or a null fileType when no F# or S# was given, is reported and
        /// no request is sent.
        /// </summary>
        private void registerRequest()
        {
            string mode = "Test";
            string tipNak = "SERVICE";
            DateTime date = DateTime.Now;
            string operacija = "INITIAL";
            double iznosGot = 0;

            try
            {
                // GetValue returns null for an absent key and ToString then throws, so all five
                // fields are required in JSON and the defaults above apply only to TXT.
                if (fileType.Equals("JSON"))
                {
                    // Dates stay text, so the zone they name is kept until they are converted below.
                    JObject jsonData = JObject.Load(new JsonTextReader(new StringReader(optParam)) { DateParseHandling = DateParseHandling.None });

                    mode = jsonData.GetValue("Mode").ToString();
                    tipNak = jsonData.GetValue("DepoTipNakDostave").ToString().ToUpper();
                    date = Convert.ToDateTime(jsonData.GetValue("DepoDatVrijProm").ToString());
                    operacija = jsonData.GetValue("DepoOperacija").ToString();
                    iznosGot = (double)jsonData.GetValue("DepoIznosGot");
                }
                else if (fileType.Equals("TXT"))
                {
                    // TXT format is one "Key;Value" per line, ended by "\n" or "\r\n". A line
                    // matches when it contains the key anywhere in its text.
                    string[] split = optParam.Split('\r', '\n');

                    foreach (string s in split)
                    {
                        if (s.Contains("Mode"))
                        {
                            // Example: "Mode;PROD" sets mode to "PROD". The value is the text
                            // after the first ';' up to the next one. A matching line with no ';'
                            // throws and ends parsing with an error.
                            mode = s.Split(';')[1];
                        }

                        if (s.Contains("DepoTipNakDostave"))
                        {
                            tipNak = s.Split(';')[1];
                        }

                        if (s.Contains("DepoDatVrijProm"))
                        {
                            date = Convert.ToDateTime(s.Split(';')[1]);
                        }

                        if (s.Contains("DepoOperacija"))
                        {
                            operacija = s.Split(';')[1].ToUpper();
                        }

                        if (s.Contains("DepoIznosGot"))
                        {
                            iznosGot = Convert.ToDouble(s.Split(';')[1]);
                        }
                    }
                }
                else
                {
                    throw new Exception("Not valid file type. Valid types are TXT, JSON .");
                }
            }
            catch (Exception ex)
            {
                MessageService.GenerateErrorResponse("Dl;ERROR;" + ex.Message);
                return;
            }

            string funcName = "Extension.Execute";

            JObject funcArgs = new JObject();
            // Request shape: {extension, args: {EnuId, Mode, RegisterData: {DepoTipNakDostave,
            // DepoDatVrijProm, DepoOperacija, DepoIznosGot}}}.
            funcArgs.Add("extension", "FiskalizujMeRegisterCashDeposit");

            JObject args = new JObject();
            args.Add("EnuId", Program.config.EnuId);
            args.Add("Mode", mode);

            JObject accountEvent = new JObject();
            // Values go out as read. For the date, local 10:00 on a UTC+2 machine is sent as
            // 08:00:00.000Z.
            accountEvent.Add("DepoTipNakDostave", tipNak);
            // The local time is converted to UTC, which the literal 'Z' names.
            accountEvent.Add("DepoDatVrijProm", date.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"));
            accountEvent.Add("DepoOperacija", operacija);
            accountEvent.Add("DepoIznosGot", iznosGot);

            args.Add("RegisterData", accountEvent);
            funcArgs.Add("args", args);

            JToken response = MessageService.SendJsonRpcRequest(funcName, funcArgs);

            // The response is appended as text. Main's CreateResponse runs after this constructor
            // returns.
            Program.sb.Append(response);
        }
    }
}
