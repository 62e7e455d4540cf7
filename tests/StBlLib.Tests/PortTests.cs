/*
 * Checks STBL's result codes with no serial line: opening a port that does not exist gives 3, and
 * commands on an STBL that was never opened give 1.
 */
using StBlLib;
using Xunit;

namespace StBlLib.Tests
{
    public class PortTests
    {
        [Fact]
        public void OpenOnMissingPortFails()
        {
            var bl = new STBL("/dev/no-such-stbl-port");
            Assert.Equal(3, bl.STBL_COM_OPEN()); // CANT_OPEN_COM
        }

        [Fact]
        public void CommandsBeforeOpenHaveNoConnection()
        {
            var bl = new STBL("/dev/no-such-stbl-port");
            Assert.Equal(1, bl.STBL_INIT_BL()); // NO_CON_AVAILABLE
            Assert.Equal(1, bl.STBL_READ(0x08000000, 4, new byte[4])); // NO_CON_AVAILABLE
        }
    }
}
