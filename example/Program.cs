/*
 * Runs the STBL calls in a fixed order on one port: open, set parameters and read timeout,
 * STBL_INIT_BL, then GET and GET_ID, before it erases, downloads, reads back and jumps. Each call
 * goes through Step, so the first nonzero result ends the run with exit code 1 and no later step
 * happens.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using StBlLib;

// Flashes an image through the bootloader: erase, download, read back and compare, then jump to it.
class Program
{
    const UInt32 FlashStart = 0x08000000;

    /// <summary>
    /// Prints the result code first, so the failing call is still shown; any nonzero code then
    /// exits with 1.
    /// </summary>
    static void Step(string call, byte result)
    {
        Console.WriteLine($"{call}: {result}");
        if (result != 0)
            Environment.Exit(1);
    }

    static void Main(string[] args)
    {
        // Missing arguments or a missing image file exit with 2, which keeps them apart from the
        // failure code 1.
        if (args.Length < 2 || !File.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <port> <image.bin>");
            Environment.Exit(2);
        }
        byte[] image = File.ReadAllBytes(args[1]);

        var bl = new STBL(args[0]);
        Step("STBL_COM_OPEN", bl.STBL_COM_OPEN());
        Step("STBL_COM_SETPAR", bl.STBL_COM_SETPAR(115200, Parity.Even, 8, StopBits.One, Handshake.None));
        Step("STBL_COM_SETREADTOUT", bl.STBL_COM_SETREADTOUT(1000));
        Step("STBL_INIT_BL", bl.STBL_INIT_BL());

        byte[] version = new byte[1];
        var commands = new Commands();
        Step("STBL_GET", bl.STBL_GET(version, ref commands));
        Console.WriteLine($"  version 0x{version[0]:X2}");

        UInt16 size = 0;
        byte[] id = new byte[256];
        Step("STBL_GET_ID", bl.STBL_GET_ID(ref size, id));
        Console.WriteLine($"  ID {BitConverter.ToString(id, 0, size)}");

        Step("STBL_ERASEALL", bl.STBL_ERASEALL());
        // Prints the running byte count from bl.Progress rather than the step value the handler is
        // passed.
        bl.handler = step => Console.WriteLine($"  {bl.Progress} of {image.Length} bytes");
        Step("STBL_DNLOAD", bl.STBL_DNLOAD(FlashStart, image, (UInt32)image.Length, false));

        byte[] flash = new byte[image.Length];
        Step("STBL_UPLOAD", bl.STBL_UPLOAD(FlashStart, flash, (UInt32)image.Length));
        bool same = flash.SequenceEqual(image);
        Console.WriteLine(same ? "  compare: the flash holds the image" : "  compare: the flash differs from the image");
        // A mismatch stops the run before STBL_GO.
        if (!same)
            Environment.Exit(1);

        Step("STBL_GO", bl.STBL_GO(FlashStart));
        Step("STBL_COM_CLOSE", bl.STBL_COM_CLOSE());
    }
}
