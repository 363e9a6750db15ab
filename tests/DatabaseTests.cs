/*
 * Calls dev/nobi without headers and expects 200 with the body ta.
 */
using Xunit;

namespace HCCAPI.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void NobiOpensAConnectionThroughTheSqlServerStandIn()
        {
            Assert.Equal((200, "ta"), Server.Call("GET", "dev/nobi"));
        }
    }
}
