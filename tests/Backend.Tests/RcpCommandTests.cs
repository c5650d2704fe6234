/*
 * Checks that RcpCommand.GetRcpCommand maps a command name to its command, and that getCmd
 * percent-encodes the object id into the payload (space as %20, & as %26). It also checks that an
 * unknown name gives null.
 */
using SolreNia;
using Xunit;

namespace Backend.Tests
{
    public class RcpCommandTests
    {
        [Fact]
        public void GetRcpCommandGivesTheCommandForANameAndEscapesTheObjectId()
        {
            var rcp = new RcpCommand();
            Assert.Equal("command=0x0b40&type=T_OCTET&direction=WRITE&num=1&payload=1", rcp.GetRcpCommand("SET.AUTO").getCmd(""));
            Assert.Equal("command=0x0b2d&type=T_DWORD&direction=WRITE&payload=12%2034%26x", rcp.GetRcpCommand("SET.OBJECT").getCmd("12 34&x"));
            Assert.Null(rcp.GetRcpCommand("NO.SUCH"));
        }
    }
}
