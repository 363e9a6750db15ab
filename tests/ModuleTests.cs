/*
 * Checks the fixed test routes with and without a dev or v1 prefix, the version route, the OTP
 * generator and the not-found answer, all sent without headers.
 */
using Xunit;

namespace HCCAPI.Tests
{
    public class ModuleTests
    {
        [Theory]
        [InlineData("dora", "emon")]
        [InlineData("dev/dora", "emon")]
        [InlineData("v1/dora", "emon")]
        [InlineData("dev/ver", "1.0.0")]
        public void TestRoutesAnswer(string path, string expected)
        {
            Assert.Equal((200, expected), Server.Call("GET", path));
        }

        [Fact]
        public void OtpHasTheAskedNumberOfDigits()
        {
            // The last path segment sets the digit count, so 6 should give exactly six digits.
            var (status, otp) = Server.Call("GET", "tool/otp/6");
            Assert.Equal(200, status);
            Assert.Matches("^[0-9]{6}$", otp);
        }

        [Fact]
        public void UnknownPathIsNotFound()
        {
            Assert.Equal(404, Server.Call("GET", "no/such/route").Item1);
        }
    }
}
