/*
 * Drives an NFC port named by the first argument: opens it, polls and prints a UID, writes and
 * reads back block 04, then sends text (the second argument or "hello") in peer-to-peer mode and
 * closes the port.
 */
using System;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- PORT [TEXT]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ZenvoLix.NFC_Port port = new ZenvoLix.NFC_Port();
            // With no arguments, args[0] throws IndexOutOfRangeException before anything is
            // opened.
            port.Init(args[0]);
            if (!port.Open())
            {
                Console.WriteLine("cannot open port " + args[0]);
                return;
            }
            port.start_polling_uid();
            System.Threading.Thread.Sleep(500);
            Console.WriteLine("UID: " + port.GetUID());

            port.WriteBlock("04", "CAFE0123", 0);
            Console.WriteLine("block 04 written with CAFE0123, read back: " + port.ReadBlock("04", 0));

            port.p2p_on();
            // command_Click sends only the first 238 characters and prefixes the bytes with 101:
            // it sets the counter to 100, and SendCommand increments it before storing it.
            port.Send2(new pcp2p.IxvetroApi().command_Click(args.Length > 1 ? args[1] : "hello"));
            port.p2p_off();
            port.Close();
        }
    }
}
