/*
 * Runs a passport session against a reader that lives in memory. A Framework is created with a
 * console logger, and InMemoryChip is registered under the name "memory". A Passport opened on
 * that name lists its datagroups and performs active authentication. Setting DisconnectMode before
 * the using block ends makes disposal reset the card as well as disconnect it.
 */
using System;
using System.Linq;
using EPassportAPI;

/// <summary>
/// A reader that answers as a chip from memory: EF.COM lists DG1, DG2 and DG15, and INTERNAL
/// AUTHENTICATE returns a made-up signature.
/// </summary>
class InMemoryChip : CustomReaderInterface
{
    static readonly byte[] Ok = { 0x90, 0x00 };
    static readonly byte[] EFCOM = { 0x60, 0x0C, 0x5F, 0x01, 0x04, 0x30, 0x31, 0x30, 0x37, 0x5C, 0x03, 0x61, 0x75, 0x6F };

    public void Connect() => Console.WriteLine("reader: connect");
    public void Disconnect() => Console.WriteLine("reader: disconnect");
    public void Reset() => Console.WriteLine("reader: reset");

    public byte[] SendAPDU(byte[] command)
    {
        // command[1] is the instruction byte. Every READ BINARY gets all of EF.COM whatever its
        // offset, INTERNAL AUTHENTICATE gets four bytes, and anything else, such as SELECT, gets
        // only status 90 00.
        switch (command[1])
        {
            case 0xB0: return EFCOM.Concat(Ok).ToArray();
            case 0x88: return new byte[] { 0x12, 0x34, 0x56, 0x78 }.Concat(Ok).ToArray();
            default: return Ok;
        }
    }
}

class Program
{
    static void Main()
    {
        using (Framework framework = new Framework(LoggingFlags.LogNormal, message => Console.WriteLine("log: " + message)))
        {
            framework.RegisterCustomReader("memory", new InMemoryChip());
            using (Passport passport = new Passport("memory", new ReaderOptions()))
            {
                Console.WriteLine("datagroups: " + string.Join(", ", passport.GetAvailableDatagroups()));
                passport.PerformActiveAuthentication();
                passport.DisconnectMode = DisconnectMode.ResetCard;
            }
        }
    }
}
