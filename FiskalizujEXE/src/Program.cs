/*
 * Reads the first argument as a command and dispatches on it: "version" asks the server for its
 * current version, "register" sends a cash-deposit registration that is built while the arguments
 * are parsed, and the invoice commands pass the parsed arguments to FiskalizujDll.Process. Shared
 * state lives in static fields. config is loaded first, cmdArgs is replaced by the parsed
 * arguments, and sb collects the result text. CmdArgs(args) must run before HandleData, because it
 * fills in the file type, mode and QR settings that HandleData reads, and it also resets the
 * output flags in config.
 */
using D3.Client;
using FiskalizujDll;
using FiskalizujEXE.support;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Text;

namespace FiskalizujEXE
{
    public class Program
    {
        /// <summary>
        /// Starts as an empty CmdArgs and is replaced once the command is known.
        /// FileManager.saveQrImage reads the QR folder and format from it.
        /// </summary>
        public static CmdArgs cmdArgs;
        public static Config config;
        public static JsonRpcClient JsonRpcClient;
        /// <summary>
        /// Shared result buffer: registerRequest in CmdArgs appends the register response here, and
        /// HandleData appends the invoice result.
        /// </summary>
        public static StringBuilder sb = new StringBuilder();

        private static void Main(string[] args)
        {
            cmdArgs = new CmdArgs();

            config = Config.Init();

            // Forced on so that the version line and the argument errors below are printed,
            // because only CmdArgs(args) sets the output flags, and it has not run yet.
            config.WriteToConsole = true;

            // With no arguments only the error is produced and no client is created.
            if (args.Length == 0)
            {
                MessageService.GenerateErrorResponse("There is no arguments! Available are: version, invoice, invoice-s, invoice-sum, invoice-c, invoice-b.");

                return;
            }

            switch (args[0])
            {
                case "version":
                    
                    try
                    {
                        // Created here and for "register". The invoice commands leave it unset and
                        // pass the URL to Process.SetUrlRpc instead.
                        JsonRpcClient = new JsonRpcClient(config.ServerJsonRpcUrl);

                        string funcName = "AutoUpdate.GetVersion";
                        JObject funcArgs = new JObject();

                        funcArgs.Add("id", "fiskalizuj");

                        JToken response = MessageService.SendJsonRpcRequest(funcName, funcArgs);

                        if (response == null)
                        {
                            // Turning a null response into an exception sends its message through
                            // the same catch as any other failure in this block.
                            throw new Exception("Version;ERROR;Error parsing Json object!");
                        }

                        // Output has the form "Version;OK;Current:<assembly
                        // version>;Actual:<server response>". The ?. leaves the Current part empty
                        // when the version is null.
                        MessageService.CreateResponse("Version;OK;Current:" + Assembly.GetCallingAssembly().GetName().Version?.ToString() + ";Actual:" + response);

                    }

                    catch (Exception ex)
                    {
                        MessageService.GenerateErrorResponse(ex.Message, "Internal program exception thrown!");
                    }

                    break;

                #region register

                case "register":
                    if (args.Length > 1)
                    {
                        // Set before CmdArgs(args) runs, because for "register" that constructor
                        // does the whole sign-in and request. Inside it, generateCookie replaces
                        // this client with one built from ServerDomain and ServerDirectory.
                        JsonRpcClient = new JsonRpcClient(config.ServerJsonRpcUrl);
                        cmdArgs = new CmdArgs(args);

                        // When registration succeeded, its response is already in sb, because
                        // CmdArgs(args) sent it.
                        MessageService.CreateResponse();
                    }
                    else
                    {
                        MessageService.GenerateErrorResponse("Argument is invalid! Available are: TEST, PROD .", null);
                        return;
                    }

                    break;
                #endregion

                #region invoice
                case "invoice":
                case "invoice-s":
                case "invoice-sum":
                case "invoice-c":
                case "invoice-b":

                    
                    // At least two arguments are needed because CmdArgs(args) reads args[1] as the
                    // mode without checking the length.
                    if (args.Length > 1)
                    {
                        cmdArgs = new CmdArgs(args);

                        HandleData();
                    }
                    else
                    {
                        MessageService.GenerateErrorResponse("Argument is invalid! Available are: TEST, PROD .", null);
                        return;
                    }

                    break;

                #endregion

                default:
                    MessageService.GenerateErrorResponse("Argument is invalid! Available are: version, invoice, invoice-s, invoice-sum, invoice-c, invoice-b .", null);
                    break;
            }
        }

        
        private static void HandleData()
        {
            // The server URL is handed to the library before the Process instance is created.
            FiskalizujDll.Process.SetUrlRpc(config.ServerJsonRpcUrl);

            // saveQrImage can only read a JSON result, and JSON is also what an unset format
            // becomes here.
            if (string.IsNullOrEmpty(config.ResponseFormat))
                config.ResponseFormat = "JSON";

            // sb is static and may already hold text from earlier in the run, so it is replaced
            // and ends up holding only this invoice result.
            if (sb.Length != 0)
                sb = new StringBuilder();

            // The file type comes from an F# or S# argument, the mode from the second argument and
            // the request type from the first. optParam carries the invoice data as text.
            sb.Append(new FiskalizujDll.Process().RegisterInvoice(getFormat(cmdArgs.fileType), getFormat(config.ResponseFormat), getMode(cmdArgs.mode), config.EnuId, cmdArgs.optParam, getTypeOfRequest(cmdArgs.demandType), cmdArgs.qrSize, cmdArgs.qrFormat, config.RequestTimeout));
            
            // An image is written only when a QRP# argument turned createQr on.
            FileManager.saveQrImage(sb.ToString(), cmdArgs.createQr);

            MessageService.CreateResponse();
            return;
        }

        /// <summary>
        /// The match is exact and case-sensitive. Any other value maps to TXT, and null throws.
        /// </summary>
        private static Process.Format getFormat(string value)
        {
            // config.ResponseFormat is passed as stored, so a lower-case "json" there maps to TXT.
            if (value.Equals("CSV"))
            {
                return Process.Format.CSV;
            }

            else if (value.Equals("JSON"))
            {
                return Process.Format.JSON;
            }

            else
            {
                return Process.Format.TXT;
            }           
        }

        /// <summary>
        /// Callers pass an upper-cased value, for example "test" is turned into "TEST" in CmdArgs
        /// before it gets here. Any other value maps to DEMO.
        /// </summary>
        private static Process.Mode getMode(string value)
        {
            if (value.Equals("DEV"))
            {
                return Process.Mode.DEV;
            }

            else if (value.Equals("TEST"))
            {
                return Process.Mode.TEST;
            }

            else if (value.Equals("PROD"))
            {
                return Process.Mode.PROD;
            }
            else
            {
                return Process.Mode.DEMO;
            }
        }

        /// <summary>
        /// The values come from the first argument in lower case with dashes removed, for example
        /// "invoice-sum" becomes "invoicesum". Plain "invoice" becomes "invoice", which does not
        /// match "invoices", so it falls through to invoice.
        /// </summary>
        private static Process.TypeOfRequest getTypeOfRequest(string value)
        {
            // "invoice-s" becomes "invoices" and is the only command that maps here.
            if (value.Equals("invoices"))
            {
                return Process.TypeOfRequest.invoices;
            }

            else if (value.Equals("invoicesum"))
            {
                return Process.TypeOfRequest.invoicesum;
            }

            else if (value.Equals("invoicec"))
            {
                return Process.TypeOfRequest.invoicec;
            }

            else if (value.Equals("invoiceb"))
            {
                return Process.TypeOfRequest.invoiceb;
            }
            else
            {
                return Process.TypeOfRequest.invoice;
            }
        }
    }
}
