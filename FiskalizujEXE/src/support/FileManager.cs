/*
 * File system helpers. One checks for the app's .config file next to the entry assembly, one
 * resolves a path and makes sure its parent folder exists, and one writes the QR image carried in
 * a JSON invoice result, using the QR folder and format in Program.cmdArgs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using Newtonsoft.Json.Linq;

namespace FiskalizujEXE.support
{
    public class FileManager
    {
        public static bool CheckIfConfigExists()
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            // Example: "C:\app\app.exe" is checked as "C:\app\app.exe.config".
            return assembly != null && File.Exists(assembly.Location + ".config");
        }

        public static string CheckAndCreateDirectory(string path)
        {
            try
            {
                string directoryPath = path;

                if (!Path.IsPathRooted(path))
                {
                    // Relative paths are resolved against the current directory. Rooted paths skip
                    // GetFullPath and keep their text.
                    path = Path.Combine(Environment.CurrentDirectory, path);
                    directoryPath = Path.GetFullPath(path);
                }

                directoryPath = directoryPath.Replace('/', Path.DirectorySeparatorChar);

                // Keeps everything before the last separator, so the last segment is treated as a
                // file name. Example: under "C:\work", "Response/" gives "C:\work\Response", while
                // "out/resp" gives "C:\work\out".
                string pathToCheck = directoryPath.Substring(0, directoryPath.LastIndexOf(Path.DirectorySeparatorChar));

                if (!System.IO.Directory.Exists(pathToCheck))
                {
                    System.IO.Directory.CreateDirectory(pathToCheck);
                }

                return pathToCheck;
            }
            catch (Exception e)
            {
                // Any failure, such as a rooted path with no separator, is reported and gives an
                // empty string.
                MessageService.GenerateErrorResponse("Dl;ERROR;Error reading folder. " + e.Message);
                return "";
            }
        }

        public static void saveQrImage(string invoice, bool create)
        {
            if (create)
            {
                // Any failure (a non-JSON result, a missing field, bad Base64) is dropped and no
                // image is written. The invoice text in sb is left as it was.
                try
                {
                    // The image is named after the invoice ID, e.g. "<qrPath>/ABC.PNG". The "/" is
                    // added because CheckAndCreateDirectory returns the folder without a trailing
                    // separator.
                    string qrCode = (JObject.Parse(invoice))["QrCodeBase64"].ToString();
                    string qrCodeId = (JObject.Parse(invoice))["IdOfInvoice"].ToString();

                    // FileMode.Create overwrites an existing image of the same name.
                    using (FileStream fs = new FileStream(Program.cmdArgs.qrPath + "/" + qrCodeId + "." + Program.cmdArgs.qrFormat, FileMode.Create))
                    {
                        fs.Position = 0;
                        byte[] imageContent = Convert.FromBase64String(qrCode);
                        fs.Write(imageContent, 0, imageContent.Length);
                        fs.Flush();
                    }
                }
                catch(Exception)
                {

                }
            }
        }

}
}
