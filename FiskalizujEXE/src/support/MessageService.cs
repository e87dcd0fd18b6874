/*
 * Formats error responses as JSON, TXT or CSV, writes the shared Program.sb response buffer to the
 * console or a response file, and sends JSON-RPC calls. GenerateErrorResponse builds its text and
 * hands it to CreateResponse, which appends it to Program.sb and then either prints and clears the
 * buffer or writes it to config.ResponsePath. SendJsonRpcRequest sends through
 * Program.JsonRpcClient and, on an exception, turns the message into an error response and returns
 * null. Program.config controls format, destination and encoding for every call.
 */
using System;
using System.Text;
using D3.Client;
using static FiskalizujDll.Process;
using Newtonsoft.Json.Linq;

namespace FiskalizujEXE.support
{
    public static class MessageService
    {
        /// <summary>
        /// reason is always emitted and details only when non-empty; e.g. CSV with reason "r" and
        /// details "d" gives the header "status;reason;details" and the row "error;r;d".
        /// </summary>
        public static void GenerateErrorResponse(string reason, string details = null)
        {
            var text = "";
            Format format;

            // If ResponseFormat does not parse, format stays at the enum default; a format matching
            // no case leaves text empty, so only what is already in Program.sb is written.
            Enum.TryParse(Program.config.ResponseFormat ?? "TXT", out format);
            switch (format)
            {
                case Format.JSON:

                    var data = new JObject {["status"] = "error", ["reason"] = reason};
                    if (!string.IsNullOrEmpty(details))
                    {
                        data["details"] = details;
                    }

                    text = data.ToString();
                    break;
                case Format.TXT:
                    text = "status;error" + Environment.NewLine;
                    text += "reason;" + reason;
                    if (!string.IsNullOrEmpty(details))
                    {
                        text += Environment.NewLine + "details;" + details;
                    }

                    break;
                case Format.CSV:
                    if (!string.IsNullOrEmpty(details))
                    {
                        text = "status;reason;details" + Environment.NewLine;
                        text += "error;" + reason + ";" + details;
                    }
                    else
                    {
                        text = "status;reason" + Environment.NewLine;
                        text += "error;" + reason;
                    }

                    break;
            }

            // Both flags are true, so the error uses ResponseEncoding and replaces the file
            // content with the whole buffer, including anything appended before it.
            CreateResponse(text, true, true);
        }

        public static void CreateResponse(string resultBasic = null, bool applyEncoding = false,
            bool overwriteResponseFile = true)
        {
            if (!string.IsNullOrEmpty(resultBasic))
            {
                Program.sb.Append(resultBasic);
            }

            // With file saving off, the buffer is emptied after the optional console print so the
            // next response starts empty.
            if (Program.config.SaveToFile == false)
            {
                if (Program.config.WriteToConsole)
                {
                    Console.WriteLine(Program.sb);
                }

                Program.sb.Remove(0, Program.sb.Length);
                return;
            }


            // An empty buffer leaves any existing response file untouched.
            if (string.IsNullOrEmpty(Program.sb.ToString()))
            {
                return;
            }

            try
            {
                FileManager.CheckAndCreateDirectory(Program.config.ResponsePath);
                // Every branch trims only trailing CR/LF from the written text;
                // Encoding.GetEncoding throws on an unknown encoding name, which the catch below
                // turns into exit code -1.
                if (applyEncoding)
                {
                    if (overwriteResponseFile)
                    {
                        System.IO.File.WriteAllText(Program.config.ResponsePath,
                            Program.sb.ToString().TrimEnd('\r', '\n'),
                            Encoding.GetEncoding(Program.config.ResponseEncoding));
                    }
                    else
                    {
                        System.IO.File.AppendAllText(Program.config.ResponsePath,
                           Program.sb.ToString().TrimEnd('\r', '\n'),
                            Encoding.GetEncoding(Program.config.ResponseEncoding));
                    }
                }
                else
                {
                    if (overwriteResponseFile)
                    {
                        System.IO.File.WriteAllText(Program.config.ResponsePath,
                            Program.sb.ToString().TrimEnd('\r', '\n'), Encoding.UTF8);
                    }
                    else
                    {
                        System.IO.File.AppendAllText(Program.config.ResponsePath,
                            Program.sb.ToString().TrimEnd('\r', '\n'), Encoding.UTF8);
                    }
                }

                // After a file write with console output on, the process ends with code 1;
                // otherwise control returns and Program.sb keeps its content.
                if (Program.config.WriteToConsole)
                {
                    Console.WriteLine(Program.sb);
                    Environment.Exit(1);
                }
            }
            catch (Exception exception)
            {
                // Failures in directory creation, encoding lookup or writing all print the message
                // and end the process with -1.
                System.Console.WriteLine(exception.Message);
                Environment.Exit(-1);
            }
        }

        public static void WriteJsonResult(StringBuilder result, JObject obj)
        {
            // Appending the JObject inserts its JSON text, since StringBuilder.Append(object) uses
            // the object's ToString.
            result.Append(obj);
        }

        public static JToken SendJsonRpcRequest(string method, JObject parameters, string resultBasic = null,
            bool writeResultApi = true)
        {
            StringBuilder simpleLegacyResultBuilder = new StringBuilder();

            var jsonRpcRequest = new JObject {["method"] = method, ["params"] = parameters};
            WriteJsonResult(simpleLegacyResultBuilder, jsonRpcRequest);
            try
            {
                // The client's result token is returned directly; a null return from this method
                // signals that the call threw.
                return Program.JsonRpcClient.CallSingle(jsonRpcRequest);
            }
            catch (Exception e)
            {
                // The exception text becomes the reason with no details, and this call may end the
                // process before null is returned.
                GenerateErrorResponse("MessageService;ERROR; " + e.Message);
            }

            return null;
        }
    }
}
