/*
 * Runs FiskalizujEXE with wrong arguments and expects a pretty-printed JSON error that contains
 * the given text; the class takes no server fixture.
 */
using Xunit;

namespace FiskalizujTests
{
    public class MistakeTests
    {
        /// <summary>
        /// data.xml is never written, so its row expects the type check to answer before any check
        /// that the file exists.
        /// </summary>
        [Theory]
        [InlineData("There is no arguments!")]
        [InlineData("Argument is invalid! Available are: version,", "sign")]
        [InlineData("Argument is invalid! Available are: TEST, PROD", "invoice-c")]
        [InlineData("Dl;ERROR;Not valid file type.", "invoice", "TEST", "F#data.xml", "/console")]
        [InlineData("Dl;ERROR;Not valid file type.", "invoice", "TEST", "S#XML#<a/>", "/console")]
        [InlineData("Dl;ERROR;File missing.json does not exist!", "invoice", "TEST", "F#missing.json", "/console")]
        [InlineData("\"reason\": \"Dl;ERROR;", "invoice", "TEST", "QRS#big", "/console")]
        [InlineData("\"reason\": \"Dl;ERROR;", "invoice", "TEST", "DT#1.5", "/console")]
        public void MistakeEndsInErrorResponse(string error, params string[] args)
        {
            var output = new Exe().Run(args);

            Assert.Contains("\"status\": \"error\"", output);
            Assert.Contains(error, output);
        }
    }
}
