/*
 * Starts socat with two linked pseudo-terminals in a fresh temporary folder, waits for both links,
 * and then opens STBL on the host end at 115200 baud, even parity, with a 3000 ms read timeout.
 * Start or Connect adds the target later. Dispose closes STBL, then the target, then stops socat
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using StBlLib;
using Stubs;
using Xunit;

namespace StBlLib.Tests
{
    /// <summary>
    /// A virtual null-modem pair made by socat: STBL opened on one end, the far end left to the test
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        public readonly string Host;
        public readonly string Far;
        public readonly STBL Bl;
        readonly string dir = Directory.CreateTempSubdirectory("stbl").FullName;
        readonly Process socat;
        BootloaderTarget target;

        public SerialLine()
        {
            Host = Path.Combine(dir, "host");
            Far = Path.Combine(dir, "target");
            var start = new ProcessStartInfo("socat");
            start.ArgumentList.Add($"pty,raw,echo=0,link={Host}");
            start.ArgumentList.Add($"pty,raw,echo=0,link={Far}");
            socat = Process.Start(start);
            // Polls every 50 ms, at most 100 times. If the links never appear, the loop just ends
            // and the STBL_COM_OPEN assert below fails.
            for (int i = 0; i < 100 && !(File.Exists(Host) && File.Exists(Far)); i++)
                Thread.Sleep(50);

            Bl = new STBL(Host);
            try
            {
                Assert.Equal(0, Bl.STBL_COM_OPEN());
                Assert.Equal(0, Bl.STBL_COM_SETPAR(115200, Parity.Even, 8, StopBits.One, Handshake.None));
                Assert.Equal(0, Bl.STBL_COM_SETREADTOUT(3000));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs the bootloader stand-in on the far end, then STBL_INIT_BL
        /// </summary>
        public void Start(byte[] opcodes = null, bool writeProtected = false)
        {
            target = new BootloaderTarget(Far, opcodes, writeProtected: writeProtected);
            // Run serves on a pool thread until the target's port is closed.
            Task.Run(target.Run);
            Assert.Equal(0, Bl.STBL_INIT_BL());
        }

        /// <summary>
        /// Start, then STBL_GET, which every memory command needs first
        /// </summary>
        public void Connect(byte[] opcodes = null, bool writeProtected = false)
        {
            Start(opcodes, writeProtected);
            var commands = new Commands();
            Assert.Equal(0, Bl.STBL_GET(new byte[1], ref commands));
        }

        public void Dispose()
        {
            Bl.STBL_COM_CLOSE();
            // target is null when Start never ran.
            target?.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
