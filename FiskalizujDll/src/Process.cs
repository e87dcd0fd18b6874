/*
 * Builds a JSON-RPC request that asks the server to run the FiskalizujMeIC extension with the
 * invoice data and options. It sends the request through a client obtained for the given ENU
 * identifier, then renders the reply, or any failure, as TXT, CSV or JSON text. The RPC URL lives
 * in a static field, so SetUrlRpc has to run before a registration for clients to be created
 * against the right endpoint. After each call, any session cookie the client holds is saved for
 * that ENU.
 */
using D3.Client;
using FiskalizujDll.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace FiskalizujDll
{
    public class Process
    {
        /// <summary>
        /// Shared by all instances and null until SetUrlRpc is called; it is handed unchanged to
        /// the client manager whenever a new client must be created.
        /// </summary>
        private static string _urlRpc;

        public static void SetUrlRpc(string url)
        {
            _urlRpc = url;
        }

        /// <summary>
        /// Returns the cached, still-authenticated client for this ENU, or builds and authenticates
        /// a new one; on false, ex holds the exception that stopped it.
        /// </summary>
        public static bool InitClient(string EnuId, out JsonRpcClient client, out Exception ex)
        {
            return ClientManagment.ObtainClient(_urlRpc, EnuId, out client, out ex);
        }

        public enum Format { TXT, CSV, JSON }

        public enum Mode { DEMO, DEV, TEST, PROD }

        public enum TypeOfRequest { invoice, invoices, invoicesum, invoicec, invoiceb }

        public string RegisterInvoice(Format format, Format responseFormat, Mode mode, string EnuId, string data, TypeOfRequest type, int qrSize, string qrFormat, int delayTime)
        {
            return RegisterInvoiceInternal(format, responseFormat, mode, EnuId, data, type, qrSize, qrFormat, delayTime);
        }

        /// <summary>
        /// Enum values are sent by name, so TypeOfRequest.invoicesum goes out as "invoicesum" and
        /// Format.JSON as "JSON"; Mode is upper-cased, which leaves its names as they are.
        /// </summary>
        private string RegisterInvoiceInternal(Format format, Format responseFormat, Mode mode, string EnuId, string data, TypeOfRequest type, int qrSize, string qrFormat, int delayTime)
        {
            #region Generate request
            var req = new JObject
           {
               { "method", "Extension.Execute" },
               {
                   "params", new JObject
                   {
                       { "extension", "FiskalizujMeIC" },
                       {
                           "args",
                           new JObject
                           {
                               {"Mode", mode.ToString().ToUpper()},
                               {"TypeOfRequest", type.ToString()},
                               {"ENUId", EnuId},
                               {"Format", format.ToString()},
                               {"ResponseFormat", responseFormat.ToString()},
                               {"Value", data},
                               {"QRS", qrSize},
                               {"QRF", qrFormat},
                               {"DT", delayTime}
                           }
                       }
                   }
               }
           };
            #endregion

            try
            {
                #region Init client
                JsonRpcClient client;
                Exception ex;
                // ObtainClient returns false only from its catch block, where it sets ex, so ex is
                // non-null here.
                if (!InitClient(EnuId, out client, out ex))
                {
                    return GenerateErrorResponse(responseFormat, "Client error!", ex.Message);
                }

                #endregion

                // A reply that is not a JSON object leaves rez null, so GenerateResponse throws
                // and the catch below returns an error response instead.
                var rez = client.CallSingle(req) as JObject;

                #region Save cookies
                // Saving after every call replaces the stored file for this ENU with whatever
                // session cookie the client now holds.
                if (client[ClientManagment._cookieName] != null)
                {
                    ClientManagment.WriteCookie(EnuId, client[ClientManagment._cookieName]);
                }
                #endregion

                return GenerateResponse(responseFormat, rez);

            } catch(Exception ex)
            {
                return GenerateErrorResponse(responseFormat, "Error in call RT!", ex.Message);
            }
        }

        /// <summary>
        /// Flattens only the top-level properties, and nested values become their JSON text. For
        /// example, {"a":1,"b":"x"} gives TXT "a;1" and "b;x" on two lines, and CSV "a;b" over
        /// "1;x". JSON returns the object text.
        /// </summary>
        internal string GenerateResponse(Format format, JObject res)
        {
            switch (format)
            {
                case Format.TXT:
                case Format.CSV:
                    var keysTxt = res.Properties().Select(x => x.Name).ToArray();
                    var valuesTxt = res.Properties().Select(x => x.Value.ToString()).ToArray();
                    string txt = "";
                    if(format == Format.TXT)
                    {
                        for (int i = 0; i < keysTxt.Count(); i++)
                        {
                            txt += string.Format("{0};{1}", keysTxt[i], valuesTxt[i]);
                            // This check keeps a line break off the end of the last pair.
                            if(i != keysTxt.Count() - 1)
                                txt += Environment.NewLine;
                        }
                    }
                    else
                    {
                        txt = string.Join(";", keysTxt) + Environment.NewLine;
                        txt += string.Join(";", valuesTxt);
                    }                    

                    return txt;
            }

            return res.ToString();
        }

        /// <summary>
        /// Uses the same layouts as GenerateResponse, and details appears only when it is
        /// non-empty. A format value outside the three named cases gives an empty string.
        /// </summary>
        internal string GenerateErrorResponse(Format format, string reason, string details = null)
        {
            string resp = "";
            switch (format)
            {
                case Format.JSON:
                    var o = new JObject { { "status", "error" }, { "reason", reason } };
                    if (!string.IsNullOrEmpty(details))
                        o["details"] = details;
                    resp = o.ToString();                    
                    break;
                case Format.TXT:
                    resp = "status;error" + Environment.NewLine;
                    resp += "reason;" + reason;
                     if (!string.IsNullOrEmpty(details))
                        resp += Environment.NewLine + "details;" + details;
                    break;
                case Format.CSV:
                    // The header row depends on details: reason "X" with details "Y" gives
                    // "status;reason;details" over "error;X;Y".
                    if (!string.IsNullOrEmpty(details))
                    {
                        resp = "status;reason;details" + Environment.NewLine;
                        resp += string.Format("error;{0};{1}", reason, details);
                    }                        
                    else
                    {
                        resp = "status;reason" + Environment.NewLine;
                        resp += string.Format("error;{0}", reason);
                    }
                        
                    break;
                default:
                    break;
            }

            return resp;
        }
    }
}
