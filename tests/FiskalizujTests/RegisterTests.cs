using Newtonsoft.Json.Linq;
using System;
using Xunit;

namespace FiskalizujTests
{
    [Collection("service")]
    public class RegisterTests
    {
        [Theory]
        [InlineData("S#JSON#{\"Mode\":\"TEST\",\"DepoTipNakDostave\":\"service\",\"DepoDatVrijProm\":\"2026-12-14T09:30:00\",\"DepoOperacija\":\"INITIAL\",\"DepoIznosGot\":150.5}", "INITIAL")]
        [InlineData("S#TXT#Mode;TEST\\nDepoTipNakDostave;SERVICE\\nDepoDatVrijProm;2026-12-14 09:30:00\\nDepoOperacija;withdraw\\nDepoIznosGot;150.5", "WITHDRAW")]
        public void DepositIsRegistered(string data, string operation)
        {
            var exe = new Exe();

            exe.Run("register", "TEST", data);

            var answer = JObject.Parse(exe.Read("STResponse.txt"));
            Assert.Equal("ENU001", (string)answer["EnuId"]);
            Assert.Equal("SERVICE", (string)answer["DepoTipNakDostave"]);
            Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0), (DateTime)answer["DepoDatVrijProm"]);
            Assert.Equal(operation, (string)answer["DepoOperacija"]);
            Assert.Equal(150.5, (double)answer["DepoIznosGot"]);
            Assert.False(string.IsNullOrEmpty((string)answer["DepoCode"]));
        }

        [Theory]
        [InlineData("MessageService;ERROR; DepoIznosGot", "S#JSON#{\"Mode\":\"TEST\",\"DepoTipNakDostave\":\"SERVICE\",\"DepoDatVrijProm\":\"2026-12-14T09:30:00\",\"DepoOperacija\":\"INITIAL\",\"DepoIznosGot\":-1}")]
        [InlineData("Dl;ERROR;", "")]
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
