using FiskalizujServer;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace FiskalizujTests
{
    [Collection("service")]
    public class InvoiceTests
    {
        [Fact]
        public void VersionPrintsBothVersions()
        {
            var exe = new Exe();
            var current = AssemblyName.GetAssemblyName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiskalizujEXE.exe")).Version;

            var output = exe.Run("version");

            Assert.Equal("Version;OK;Current:" + current + ";Actual:" + typeof(Server).Assembly.GetName().Version, output.Trim());
        }

        [Theory]
        [InlineData("QRP#qr/", "qr")]
        [InlineData("QRP#true", "Response")]
        public void InvoiceFromFileSavesQrImage(string qrOption, string folder)
        {
            var exe = new Exe();
            File.WriteAllText(Path.Combine(exe.WorkDir, "invoice.json"), "{\"Amount\":\"12.50\"}");

            // invoice-s is expected to go out as TypeOfRequest invoices; QRS#2 reaches the
            // server's QRS, the pixels per QR module of the PNG.
            var answer = JObject.Parse(exe.Run("invoice-s", "TEST", "F#invoice.json", qrOption, "QRS#2", "/stdout"));

            Assert.Equal("12.50", (string)answer["Amount"]);
            // QRP# names the image folder and true expects the Response folder; the file is named
            // after IdOfInvoice with .PNG and must hold exactly the bytes of QrCodeBase64, which
            // begin with the PNG signature.
            var image = File.ReadAllBytes(Path.Combine(exe.WorkDir, folder, answer["IdOfInvoice"] + ".PNG"));
            Assert.Equal(Convert.FromBase64String((string)answer["QrCodeBase64"]), image);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { image[0], image[1], image[2], image[3] });
        }

        [Theory]
        [InlineData("invoice", "test", "S#TXT#A;1\\nB;2", "invoice", "TEST")]
        [InlineData("invoice-s", "DEV", "S#CSV#A;B\\n1;2", "invoices", "DEV")]
        [InlineData("invoice-sum", "PROD", "S#JSON#{\"A\":\"1\"}", "invoicesum", "PROD")]
        [InlineData("invoice-c", "later", "S#TXT#A;1", "invoicec", "DEMO")]
        [InlineData("invoice-b", "DEMO", "S#TXT#A;1", "invoiceb", "DEMO")]
        public void CommandAndModeReachTheService(string command, string mode, string data, string typeOfRequest, string sentMode)
        {
            var answer = JObject.Parse(new Exe().Run(command, mode, data, "/stdout"));

            // The data holds a backslash and an n, not a line break, and the server splits TXT and
            // CSV on real line breaks. So A comes back as 1 only if the EXE turns the escape into
            // a line break; otherwise A;1\nB;2 would give A the value 1\nB;2.
            Assert.Equal("1", (string)answer["A"]);
            Assert.Equal(typeOfRequest, (string)answer["TypeOfRequest"]);
            // The rows expect the mode to be upper-cased (test is sent as TEST) and, for
            // invoice-c, an unknown mode such as later to be sent as DEMO.
            Assert.Equal(sentMode, (string)answer["Mode"]);
        }

        [Theory]
        [InlineData(null, "STResponse.txt", false, 0)]
        [InlineData("/stdout", null, true, 0)]
        [InlineData("/console", "STResponse.txt", true, 1)]
        [InlineData("/debug", "STResponse.txt", false, 0)]
        [InlineData("RF#out/", "out/STResponse.txt", false, 0)]
        public void OutputGoesWhereTheSwitchSays(string option, string file, bool printed, int exitCode)
        {
            var exe = new Exe();

            // A null option passes an empty argument, and that row expects the default: the answer
            // only in STResponse.txt and nothing printed.
            var output = exe.Run("invoice", "TEST", "S#TXT#A;1", option ?? "");

            Assert.Equal(exitCode, exe.ExitCode);
            // Printing is judged by the IdOfInvoice key of the answer; /console is the only row
            // expected to end with exit code 1.
            Assert.Equal(printed, output.Contains("\"IdOfInvoice\""));
            if (file != null)
                Assert.Equal("1", (string)JObject.Parse(exe.Read(file))["A"]);
            else
                Assert.False(File.Exists(Path.Combine(exe.WorkDir, "STResponse.txt")));
        }

        [Fact]
        public void SessionCookieIsReusedUntilRefused()
        {
            var exe = new Exe();
            // Exe points XDG_DATA_HOME and the working folder at WorkDir, so the stored cookie is
            // expected there as a JSON file named after the cookie.
            var cookieFile = Path.Combine(exe.WorkDir, "FiskalizujCookieStorage", "ENU001", "obnolix.e3.session");

            exe.Run("invoice", "TEST", "S#TXT#A;1");
            var first = JObject.Parse(File.ReadAllText(cookieFile));
            exe.Run("invoice", "TEST", "S#TXT#A;1");
            // The server makes a new session value at each sign-in, so an unchanged Value shows
            // that the second run reused the stored cookie.
            Assert.Equal((string)first["Value"], (string)JObject.Parse(File.ReadAllText(cookieFile))["Value"]);

            first["Value"] = "refused";
            File.WriteAllText(cookieFile, first.ToString());
            // The server knows no session named refused and answers Not signed in, so the run is
            // expected to sign in again, still save the answer, and store the new value.
            exe.Run("invoice", "TEST", "S#TXT#A;1");

            Assert.Equal("1", (string)JObject.Parse(exe.Read("STResponse.txt"))["A"]);
            Assert.NotEqual("refused", (string)JObject.Parse(File.ReadAllText(cookieFile))["Value"]);
        }
    }
}
