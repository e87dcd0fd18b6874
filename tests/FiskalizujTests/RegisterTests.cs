using Newtonsoft.Json.Linq;
using System;
using System.IO;
using Xunit;

namespace FiskalizujTests
{
    [Collection("service")]
    public class RegisterTests
    {
        [Theory]
        [InlineData("S#JSON#{\"Mode\":\"TEST\",\"DepoTipNakDostave\":\"service\",\"DepoDatVrijProm\":\"2026-12-14T09:30:00\",\"DepoOperacija\":\"INITIAL\",\"DepoIznosGot\":150.5}", "INITIAL")]
        [InlineData("S#TXT#Mode;TEST\\nDepoTipNakDostave;SERVICE\\nDepoDatVrijProm;2026-12-14 09:30:00\\nDepoOperacija;withdraw\\nDepoIznosGot;150.5", "WITHDRAW")]
        [InlineData("S#TXT#Mode;TEST\r\nDepoTipNakDostave;SERVICE\r\nDepoDatVrijProm;2026-12-14 09:30:00\r\nDepoOperacija;withdraw\r\nDepoIznosGot;150.5", "WITHDRAW")]
        public void DepositIsRegistered(string data, string operation)
        {
            var exe = new Exe();
            // The device cookie is expected in this folder, which is made before the run, under
            // the user name ENU001:FiskalizujEXE.
            var store = Directory.CreateDirectory(Path.Combine(exe.WorkDir, "Cookies", "obnolix.e3.session")).FullName;

            exe.Run("register", "TEST", data);

            var answer = JObject.Parse(exe.Read("STResponse.txt"));
            Assert.Equal("ENU001", (string)answer["EnuId"]);
            // The server copies RegisterData as sent and checks DepoOperacija case-sensitively, so
            // service and withdraw are expected to be upper-cased by the EXE.
            Assert.Equal("SERVICE", (string)answer["DepoTipNakDostave"]);
            // Exe sets TZ to Europe/Zagreb, which is UTC+1 in winter, so 09:30 local time is
            // expected back as 08:30 UTC.
            Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0), (DateTime)answer["DepoDatVrijProm"]);
            Assert.Equal(operation, (string)answer["DepoOperacija"]);
            // The server accepts only a JSON number here, so the TXT value 150.5 must go out as a
            // number, not as a string.
            Assert.Equal(150.5, (double)answer["DepoIznosGot"]);
            Assert.False(string.IsNullOrEmpty((string)answer["DepoCode"]));
            Assert.Equal("ENU001:FiskalizujEXE", (string)JObject.Parse(File.ReadAllText(Path.Combine(store, "device.cookie")))["username"]);
        }

        /// <summary>
        /// The first row is refused by the server, and its message about DepoIznosGot is expected
        /// after MessageService;ERROR;. The CSV row is refused before sending, even though the
        /// server can parse CSV.
        /// </summary>
        [Theory]
        [InlineData("MessageService;ERROR; DepoIznosGot", "S#JSON#{\"Mode\":\"TEST\",\"DepoTipNakDostave\":\"SERVICE\",\"DepoDatVrijProm\":\"2026-12-14T09:30:00\",\"DepoOperacija\":\"INITIAL\",\"DepoIznosGot\":-1}")]
        [InlineData("Dl;ERROR;", "")]
        [InlineData("Dl;ERROR;Not valid file type.", "S#CSV#Mode;DepoIznosGot\\nTEST;5")]
        public void RefusedDepositEndsInError(string reason, string data)
        {
            var exe = new Exe();

            exe.Run("register", "TEST", data);

            var answer = JObject.Parse(exe.Read("STResponse.txt"));
            Assert.Equal("error", (string)answer["status"]);
            Assert.StartsWith(reason, (string)answer["reason"]);
        }
    }
}
