// A stand-in for the target device's bootloader, which this machine does not have. It answers the
// UART bootloader protocol on one end of a serial line from its own state: a 64 KiB flash at
// 0x08000000 in 1 KiB pages, its command list, read protection bytes, chip ID and password.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Stubs
{
    public class BootloaderTarget : IDisposable
    {
        public const UInt32 FlashStart = 0x08000000;
        public const int FlashSize = 64 * 1024;
        public const int PageSize = 1024;
        public const byte Version = 0x31;
        public const byte ROPE = 0xAA;
        public const byte ROPD = 0x55;
        public static readonly byte[] ID = { 0x04, 0x10 };
        public static readonly byte[] DefaultOpcodes = { 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, 0x44, 0x73, 0x98, 0x99 };
        public const string DefaultModule = "target";
        public const string DefaultPassword = "secret";

        const byte ACK = 0x79;
        const byte NACK = 0x1F;

        readonly SerialPort port;
        readonly byte[] flash = Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
        readonly byte[] opcodes;
        readonly string module;
        readonly byte[] password;
        bool writeProtected;

        /// <summary>
        /// Opens its end of the serial line; Run() then answers on it
        /// </summary>
        public BootloaderTarget(string portName, byte[] opcodes = null, string module = DefaultModule,
            string password = DefaultPassword, bool writeProtected = false)
        {
            this.opcodes = opcodes ?? DefaultOpcodes;
            this.module = module;
            this.password = Encoding.ASCII.GetBytes(password);
            this.writeProtected = writeProtected;
            port = new SerialPort(portName, 115200);
            port.Open();
        }

        /// <summary>
        /// Answers requests until the line is closed
        /// </summary>
        public void Run()
        {
            try
            {
                while (true)
                    Serve(ReadByte());
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is OperationCanceledException)
            {
            }
        }

        public void Dispose()
        {
            port.Close();
        }

        void Serve(byte opcode)
        {
            if (opcode == 0x7F)
            {
                Send(ACK);
                return;
            }
            if (opcode == '{')
            {
                SetBootloaderMode();
                return;
            }
            if ((opcode ^ ReadByte()) != 0xFF || !opcodes.Contains(opcode))
            {
                Send(NACK);
                return;
            }
            Send(ACK);
            switch (opcode)
            {
                case 0x00:
                    Send(new[] { (byte)opcodes.Length, Version }.Concat(opcodes).Append(ACK).ToArray());
                    break;
                case 0x01:
                    Send(Version, ROPE, ROPD, ACK);
                    break;
                case 0x02:
                    Send(new[] { (byte)(ID.Length - 1) }.Concat(ID).Append(ACK).ToArray());
                    break;
                case 0x11:
                    ReadMemory();
                    break;
                case 0x31:
                case 0x98:
                    WriteMemory();
                    break;
                // Only the global-erase form is accepted here; the real Erase command also takes a
                // list of page numbers, which this stub answers with a NACK.
                case 0x43:
                    Send(ReadBytes(2).SequenceEqual(new byte[] { 0xFF, 0x00 }) ? Erase(null) : NACK);
                    break;
                case 0x44:
                    EraseExtended();
                    break;
                // This stub only prints the jump address and goes on serving requests, while the
                // real bootloader leaves itself and runs the code at that address.
                case 0x21:
                    int jump = ReadAddress();
                    if (jump >= 0)
                        Console.WriteLine($"GO 0x{FlashStart + jump:X8}");
                    break;
                // This stub clears the flag and keeps serving; the real bootloader resets the chip
                // after its second ACK, so it has to be woken again.
                case 0x73:
                    writeProtected = false;
                    Send(ACK);
                    break;
                case 0x99:
                    byte[] received = ReadFrame();
                    Send(received != null && received.SequenceEqual(password) ? ACK : NACK);
                    break;
            }
        }

        /// <summary>
        /// This stub reads the flash whatever ROPE and ROPD say, while the real bootloader NACKs a
        /// read while read protection is active.
        /// </summary>
        void ReadMemory()
        {
            int offset = ReadAddress();
            if (offset < 0)
                return;
            byte[] count = ReadBytes(2);
            int n = count[0] + 1;
            if ((count[0] ^ count[1]) != 0xFF || offset + n > FlashSize)
            {
                Send(NACK);
                return;
            }
            Send(ACK);
            Send(flash.Skip(offset).Take(n).ToArray());
        }

        void WriteMemory()
        {
            int offset = ReadAddress();
            if (offset < 0)
                return;
            byte[] data = ReadFrame();
            if (data == null || offset + data.Length > FlashSize || writeProtected)
            {
                Send(NACK);
                return;
            }
            data.CopyTo(flash, offset);
            Send(ACK);
        }

        void EraseExtended()
        {
            byte[] count = ReadBytes(2);
            if (count[0] == 0xFF && count[1] == 0xFF)
            {
                Send(ReadByte() == 0x00 ? Erase(null) : NACK);
                return;
            }
            byte[] pages = ReadBytes(2 * ((count[0] << 8 | count[1]) + 1));
            int[] numbers = Enumerable.Range(0, pages.Length / 2).Select(i => pages[2 * i] << 8 | pages[2 * i + 1]).ToArray();
            bool valid = Checksum(pages, (byte)(count[0] ^ count[1])) == ReadByte() && numbers.All(p => p < FlashSize / PageSize);
            Send(valid ? Erase(numbers) : NACK);
        }

        /// <summary>
        /// Erases the given pages, or the whole flash for null; returns the ACK
        /// </summary>
        byte Erase(int[] pages)
        {
            foreach (int page in pages ?? Enumerable.Range(0, FlashSize / PageSize).ToArray())
                Array.Fill(flash, (byte)0xFF, page * PageSize, PageSize);
            return ACK;
        }

        /// <summary>
        /// Reads an address and its checksum, and answers it: the flash offset after an ACK, or -1
        /// after a NACK for a bad checksum or an address outside the flash
        /// </summary>
        int ReadAddress()
        {
            byte[] bytes = ReadBytes(5);
            long offset = (long)((UInt32)bytes[0] << 24 | (UInt32)bytes[1] << 16 | (UInt32)bytes[2] << 8 | bytes[3]) - FlashStart;
            if (Checksum(bytes.Take(4).ToArray(), 0) != bytes[4] || offset < 0 || offset >= FlashSize)
            {
                Send(NACK);
                return -1;
            }
            Send(ACK);
            return (int)offset;
        }

        /// <summary>
        /// Reads N-1, N bytes and their checksum; the bytes, or null for a bad checksum
        /// </summary>
        byte[] ReadFrame()
        {
            byte count = ReadByte();
            byte[] data = ReadBytes(count + 1);
            return Checksum(data, count) == ReadByte() ? data : null;
        }

        void SetBootloaderMode()
        {
            string line = "{";
            while (!line.EndsWith("}"))
                line += (char)ReadByte();
            JsonElement request = JsonDocument.Parse(line).RootElement;
            if (request.GetProperty("command").GetString() != "fw_upgrade")
                return;
            string result = request.GetProperty("module").GetString() == module ? "success" : "failure";
            Send(Encoding.ASCII.GetBytes("{ \"command\":\"fw_upgrade\",  \"result\":\"" + result + "\"}"));
        }

        static byte Checksum(byte[] bytes, byte seed)
        {
            return bytes.Aggregate(seed, (sum, b) => (byte)(sum ^ b));
        }

        byte ReadByte()
        {
            int b = port.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return (byte)b;
        }

        byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int received = 0; received < count; )
                received += port.Read(bytes, received, count - received);
            return bytes;
        }

        void Send(params byte[] bytes)
        {
            port.Write(bytes, 0, bytes.Length);
        }

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: BootloaderTarget <port> [--opcodes 00,01,...] [--module NAME] [--password TEXT] [--write-protected]");
                Environment.Exit(2);
            }
            byte[] opcodes = null;
            string module = DefaultModule;
            string password = DefaultPassword;
            bool writeProtected = false;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--opcodes": opcodes = args[++i].Split(',').Select(o => Convert.ToByte(o, 16)).ToArray(); break;
                    case "--module": module = args[++i]; break;
                    case "--password": password = args[++i]; break;
                    case "--write-protected": writeProtected = true; break;
                }
            }
            using (var target = new BootloaderTarget(args[0], opcodes, module, password, writeProtected))
            {
                Console.WriteLine($"bootloader stand-in on {args[0]}");
                target.Run();
            }
        }
    }
}
