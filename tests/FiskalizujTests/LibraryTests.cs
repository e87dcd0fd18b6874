using FiskalizujDll;
using Xunit;

namespace FiskalizujTests
{
    [Collection("service")]
    public class LibraryTests
    {
        /// <summary>
        /// The CSV header shows the order in which the server builds its keys: the parsed keys,
        /// then Mode, TypeOfRequest, IdOfInvoice, Code and QrCodeBase64.
        /// </summary>
        [Theory]
        [InlineData(Process.Format.JSON, "{\n  \"A\": \"1\",\n  \"Mode\": \"TEST\",", "{\n  \"status\": \"error\",\n  \"reason\": \"Client error!\",\n  \"details\": ")]
        [InlineData(Process.Format.CSV, "A;Mode;TypeOfRequest;IdOfInvoice;Code;QrCodeBase64\n1;TEST;invoicec;", "status;reason;details\nerror;Client error!;")]
        [InlineData(Process.Format.TXT, "A;1\nMode;TEST\nTypeOfRequest;invoicec\n", "status;error\nreason;Client error!\ndetails;")]
        public void RegisterInvoiceAnswersInResponseFormat(Process.Format responseFormat, string answer, string error)
        {
            Process.SetUrlRpc("http://localhost:5080/fiskalizuj/json.rpc");
            var registered = new Process().RegisterInvoice(Process.Format.TXT, responseFormat, Process.Mode.TEST, "LIBRARY", "A;1", Process.TypeOfRequest.invoicec, 3, "PNG", 0);
            // SetUrlRpc is static, so this switch must come after the first request; the test
            // leaves the address on port 1.
            Process.SetUrlRpc("http://localhost:1/fiskalizuj/json.rpc");
            var unreachable = new Process().RegisterInvoice(Process.Format.TXT, responseFormat, Process.Mode.TEST, "LIBRARY-OFFLINE", "A;1", Process.TypeOfRequest.invoicec, 3, "PNG", 0);

            Assert.StartsWith(answer, registered.Replace("\r", ""));
            Assert.StartsWith(error, unreachable.Replace("\r", ""));
        }
    }
}
