/*
 * Checks STBL's commands end to end against the BootloaderTarget on the far end of a SerialLine.
 * xUnit builds this class anew for each test and disposes it afterwards, so every test gets its
 * own line, target and fresh flash. Most tests call Connect, which starts the target and runs
 * STBL_INIT_BL and STBL_GET. The others use Start, or run no target at all. Results are compared
 * with STBL's numeric codes, and written data is checked by reading it back with STBL_READ or
 * STBL_UPLOAD.
 */
using System;
using System.IO.Ports;
using System.Linq;
using Stubs;
using Xunit;

namespace StBlLib.Tests
{
    public class DeviceTests : IDisposable
    {
        const UInt32 Flash = BootloaderTarget.FlashStart;
        readonly SerialLine line = new SerialLine();
        readonly STBL bl;

        public DeviceTests()
        {
            bl = line.Bl;
        }

        public void Dispose()
        {
            line.Dispose();
        }

        /// <summary>
        /// Values change with the position (0x03, 0x0A, 0x11 for the first three), so a block
        /// written at the wrong offset does not compare equal.
        /// </summary>
        static byte[] Pattern(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();
        }

        /// <summary>
        /// Fails the test on any nonzero result, so callers only compare the data.
        /// </summary>
        byte[] Upload(UInt32 address, int length)
        {
            byte[] data = new byte[length];
            Assert.Equal(0, bl.STBL_UPLOAD(address, data, (UInt32)length));
            return data;
        }

        [Fact]
        public void GetListsTheTargetsCommands()
        {
            // Start rather than Connect, so this STBL_GET is the first one: with only 0x00, 0x01,
            // 0x02 and 0x31 listed, exactly those flags are checked true and read, erase, go and
            // fast write false.
            line.Start(new byte[] { 0x00, 0x01, 0x02, 0x31 });
            var commands = new Commands();
            byte[] version = new byte[1];
            Assert.Equal(0, bl.STBL_GET(version, ref commands));

            Assert.Equal(BootloaderTarget.Version, version[0]);
            Assert.True(commands.GET_CMD && commands.GET_VER_ROPS_CMD && commands.GET_ID_CMD && commands.WRITE_CMD);
            Assert.False(commands.READ_CMD || commands.ERASE_EXT_CMD || commands.GO_CMD || commands.WRITE_FAST_CMD);
            Assert.Equal(19, bl.STBL_READ(Flash, 4, new byte[4])); // CMD_NOT_ALLOWED
        }

        [Fact]
        public void GetVerRopsGivesEachProtectionByte()
        {
            line.Connect();
            byte version = 0, enabled = 0, disabled = 0;
            Assert.Equal(0, bl.STBL_GET_VER_ROPS(ref version, ref enabled, ref disabled));
            Assert.Equal(BootloaderTarget.Version, version);
            Assert.Equal(BootloaderTarget.ROPE, enabled);
            Assert.Equal(BootloaderTarget.ROPD, disabled);
        }

        [Fact]
        public void GetIdGivesTheChipId()
        {
            line.Connect();
            UInt16 size = 0;
            // The buffer is larger than the two-byte ID, and only the first size bytes are
            // compared.
            byte[] id = new byte[255];
            Assert.Equal(0, bl.STBL_GET_ID(ref size, id));
            Assert.Equal(BootloaderTarget.ID, id.Take(size));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WrittenBytesReadBack(bool fast)
        {
            line.Connect();
            byte[] data = Pattern(200);
            // Runs once for each write command: a 200-byte block at offset 0x100, then a 3-byte
            // write at the flash start.
            Assert.Equal(0, fast ? bl.STBL_WRITE_FAST(Flash + 0x100, 200, data) : bl.STBL_WRITE(Flash + 0x100, 200, data));
            byte[] read = new byte[200];
            Assert.Equal(0, bl.STBL_READ(Flash + 0x100, 200, read));
            Assert.Equal(data, read);

            byte[] odd = { 0x11, 0x22, 0x33 }, oddRead = new byte[3];
            Assert.Equal(0, fast ? bl.STBL_WRITE_FAST(Flash, 3, odd) : bl.STBL_WRITE(Flash, 3, odd));
            Assert.Equal(0, bl.STBL_READ(Flash, 3, oddRead));
            Assert.Equal(odd, oddRead);
        }

        [Fact]
        public void DownloadedImageUploadsBackWithProgress()
        {
            line.Connect();
            UInt32 progress = 0;
            // The handler adds up each step, so progress equals the image length only if every
            // downloaded byte is reported once.
            bl.handler = step => progress += step;
            byte[] image = Pattern(1000);
            Assert.Equal(0, bl.STBL_DNLOAD(Flash, image, 1000, false));
            Assert.Equal(1000u, progress);

            // Reset, because the same handler also counts the steps of STBL_UPLOAD.
            progress = 0;
            Assert.Equal(image, Upload(Flash, 1000));
            Assert.Equal(1000u, progress);
        }

        [Fact]
        public void DownloadSkipsErasedBlocksWhenAsked()
        {
            line.Connect();
            // Fills the first 512 bytes with the pattern first, so bytes 256 to 511 already hold
            // known data.
            Assert.Equal(0, bl.STBL_DNLOAD(Flash, Pattern(512), 512, false));
            byte[] image = Pattern(512);
            // The second half of the new image is all 0xFF. The target overwrites on write, so the
            // old pattern survives there only if STBL skips those bytes. The 0x42 differs from
            // Pattern's 0x03, so it shows the first block was written.
            Array.Fill(image, (byte)0xFF, 256, 256);
            image[0] = 0x42;

            Assert.Equal(0, bl.STBL_DNLOAD(Flash, image, 512, true));
            byte[] read = Upload(Flash, 512);
            Assert.Equal(0x42, read[0]);
            Assert.Equal(Pattern(512).Skip(256), read.Skip(256));
        }

        [Fact]
        public void EraseClearsExactlyTheListedPages()
        {
            line.Connect();
            // 25 pages of 1024 bytes are written, then pages 1 to 23 are erased, which leaves
            // pages 0 and 24 as written.
            const int pages = 25, size = pages * BootloaderTarget.PageSize;
            byte[] image = Pattern(size);
            Assert.Equal(0, bl.STBL_DNLOAD(Flash, image, size, false));
            // Each page number takes two bytes, low byte first: page 1 gives 0x01, 0x00.
            byte[] sectors = Enumerable.Range(1, 23).SelectMany(p => new[] { (byte)p, (byte)(p >> 8) }).ToArray();

            Assert.Equal(0, bl.STBL_ERASE(23, sectors));
            byte[] read = Upload(Flash, size);
            for (int p = 0; p < pages; p++)
            {
                var page = read.Skip(p * BootloaderTarget.PageSize).Take(BootloaderTarget.PageSize);
                // Pages 1 to 23 must read 0xFF and pages 0 and 24 must still match the image, so
                // an erase one page off at either end fails.
                var expected = p >= 1 && p < 24 ? Enumerable.Repeat((byte)0xFF, BootloaderTarget.PageSize) : image.Skip(p * BootloaderTarget.PageSize).Take(BootloaderTarget.PageSize);
                Assert.Equal(expected, page);
            }
        }

        [Theory]
        [InlineData(0x44)]
        [InlineData(0x43)]
        public void EraseAllClearsTheFlash(byte eraseOpcode)
        {
            // The target offers either 0x44 or 0x43 as its erase command, never both, so
            // STBL_ERASEALL is checked against each.
            line.Connect(new byte[] { 0x00, 0x11, 0x31, eraseOpcode });
            Assert.Equal(0, bl.STBL_WRITE(Flash + 0x2000, 4, Pattern(4)));
            if (eraseOpcode == 0x43)
                Assert.Equal(19, bl.STBL_ERASE(1, new byte[2])); // CMD_NOT_ALLOWED: pages need the extended command

            Assert.Equal(0, bl.STBL_ERASEALL());
            Assert.All(Upload(Flash + 0x2000, 4), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void GoJumpsToAnAddressInMemory()
        {
            line.Connect();
            // Passes when the target ACKs the address, which lies inside its flash.
            Assert.Equal(0, bl.STBL_GO(Flash + 0x400));
        }

        [Fact]
        public void PasswordIsChecked()
        {
            line.Connect();
            byte[] right = System.Text.Encoding.ASCII.GetBytes(BootloaderTarget.DefaultPassword);
            Assert.Equal(0, bl.STBL_TXPASSWORD((UInt16)right.Length, right));
            // The target compares the received frame with its own password and NACKs a mismatch;
            // STBL reports that as 20.
            Assert.Equal(20, bl.STBL_TXPASSWORD(5, System.Text.Encoding.ASCII.GetBytes("wrong"))); // CMD_FAIL
        }

        [Fact]
        public void WritePermUnprotectAllowsWrites()
        {
            // The target starts write protected and NACKs the first write.
            // STBL_WRITE_PERM_UNPROTECT clears that state, and the same write then succeeds.
            line.Connect(writeProtected: true);
            Assert.Equal(20, bl.STBL_WRITE(Flash, 4, Pattern(4))); // CMD_FAIL
            Assert.Equal(0, bl.STBL_WRITE_PERM_UNPROTECT());
            Assert.Equal(0, bl.STBL_WRITE(Flash, 4, Pattern(4)));
        }

        [Fact]
        public void SetBlModeAnswersOnlyForItsModule()
        {
            line.Connect();
            Assert.Equal(0, bl.STBL_SETBLMODE(BootloaderTarget.DefaultModule));
            Assert.Equal(20, bl.STBL_SETBLMODE("other")); // CMD_FAIL
        }

        [Fact]
        public void InitWithNothingAnsweringIsReadFail()
        {
            // No target is started, so nothing answers. The 200 replaces the 3000 that SerialLine
            // sets, so the read gives up sooner.
            Assert.Equal(0, bl.STBL_COM_SETREADTOUT(200));
            Assert.Equal(5, bl.STBL_INIT_BL()); // READ_FAIL
        }

        [Theory]
        [InlineData(new byte[] { 0x1F }, 18)] // UNRECOGNIZED_DEVICE
        [InlineData(new byte[] { 0x00, 0x79 }, 0)] // a leading zero is skipped
        public void InitChecksTheReplyByte(byte[] reply, byte result)
        {
            // No target runs: the test opens the far end itself and queues the reply before
            // STBL_INIT_BL, so STBL reads these fixed bytes whatever it sends.
            using (var far = new SerialPort(line.Far))
            {
                far.Open();
                far.Write(reply, 0, reply.Length);
                Assert.Equal(result, bl.STBL_INIT_BL());
            }
        }

        [Fact]
        public void SizeOver256IsRefused()
        {
            line.Connect();
            byte[] data = new byte[300];
            // 300 bytes is more than a 256-byte block, and each of these calls returns 33.
            // STBL_UPLOAD and STBL_DNLOAD take 1000 bytes in the tests above.
            Assert.Equal(33, bl.STBL_READ(Flash, 300, data)); // INPUT_PARAMS_ERROR
            Assert.Equal(33, bl.STBL_WRITE(Flash, 300, data));
            Assert.Equal(33, bl.STBL_TXPASSWORD(300, data));
        }
    }
}
