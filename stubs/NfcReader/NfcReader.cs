// Stand-in for the NFC reader device on the far end of NFC_Port's serial line; it is not the real
// reader. It opens a pseudo-terminal, which SerialPort opens like any serial port, and answers the
// frames that NFC_Port sends with one tag of each type, whose blocks writes change and reads return.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NfcReader
{
    public class Reader
    {
        [DllImport("libc")]
        private static extern int posix_openpt(int flags);
        [DllImport("libc")]
        private static extern int grantpt(int fd);
        [DllImport("libc")]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc")]
        private static extern nint write(int fd, byte[] buf, nint count);

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private readonly int fd;
        private readonly object gate = new object();
        private bool connected;

        /// <summary>
        /// The path of the pseudo-terminal's slave side, the port to open.
        /// </summary>
        public String Path;
        public Boolean Polling;
        /// <summary>
        /// XX of the last register write 10002101XX: 00 ISO15693, 08 or 09 ISO14443A, 0C ISO14443B, 1A FeliCa.
        /// </summary>
        public String Protocol = "";
        /// <summary>
        /// "A UID" or "B UID" while a card is emulated, else null.
        /// </summary>
        public String Emulation;
        public Boolean P2P;
        public String LastText;
        /// <summary>
        /// How many frames came from the host.
        /// </summary>
        public int Frames;

        public String UidA = "04A1B2C3";
        public String ChipIdB = "5C";
        public String UidB = "D0023F4A1B2C3D4E";
        public String IDm = "012E4CD1A2B3C4D5";
        public String PMm = "0120220427674EFF";
        public String[] BlocksA = Blocks(16, 8);
        public String[] BlocksB = Blocks(128, 8);
        public String[] Blocks15693 = Blocks(64, 8);
        public String[] BlocksFelica = Blocks(16, 32);

        /// <param name="link">a path to link to the slave side, or null</param>
        public Reader(String link)
        {
            fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("no pseudo-terminal");
            Path = Marshal.PtrToStringAnsi(ptsname(fd));
            if (link != null)
            {
                File.Delete(link);
                File.CreateSymbolicLink(link, Path);
            }
            new Thread(Listen) { IsBackground = true }.Start();
            new Thread(Poll) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            Reader reader = new Reader(args.Length > 0 ? args[0] : null);
            Console.WriteLine("NFC reader stand-in on " + reader.Path + (args.Length > 0 ? ", linked at " + args[0] : ""));
            Thread.Sleep(Timeout.Infinite);
        }

        private static String[] Blocks(int count, int width)
        {
            String[] blocks = new String[count];
            for (int i = 0; i < count; i++)
                blocks[i] = new String('0', width);
            return blocks;
        }

        private void Send(String answer)
        {
            byte[] data = Encoding.ASCII.GetBytes(answer);
            write(fd, data, data.Length);
        }

        /// <summary>
        /// The host waits after each frame, so what one read brings is one frame.
        /// </summary>
        private void Listen()
        {
            byte[] buf = new byte[1024];
            while (true)
            {
                int n = (int)read(fd, buf, buf.Length);
                if (n <= 0)
                {
                    // No one has the port open: wait until it is opened again.
                    connected = false;
                    Thread.Sleep(50);
                    continue;
                }
                connected = true;
                lock (gate)
                {
                    Frames++;
                    String answer = null;
                    try
                    {
                        answer = Answer(buf, n);
                    }
                    catch (Exception) { }   // a frame it cannot read gets no answer
                    if (answer != null)
                        Send(answer);
                }
            }
        }

        /// <summary>
        /// While polling is on, reports the ISO14443A tag's UID with an RSSI every 250 ms.
        /// </summary>
        private void Poll()
        {
            while (true)
            {
                Thread.Sleep(250);
                lock (gate)
                {
                    if (Polling && connected)
                        Send("[" + UidA + ",5A]");
                }
            }
        }

        private String Answer(byte[] buf, int n)
        {
            if (P2P && n > 10 && buf[1] == 0xFE)
            {
                // counter, FE, length, then the text record D1 01 len 54 02 'e' 'n' text
                LastText = Encoding.Latin1.GetString(buf, 10, Math.Min(buf[5] - 3, n - 10));
                Console.WriteLine("P2P text received: " + LastText);
                return null;
            }
            // 01 LL 000304 BODY 0000
            String frame = Encoding.ASCII.GetString(buf, 0, n).ToUpperInvariant();
            if (frame.Length < 14)
                return null;
            String body = frame.Substring(10, frame.Length - 14);
            Polling = body == "CA";
            if (body.StartsWith("10002101"))
                Protocol = body.Substring(8, 2);
            else if (body == "A001")
                return "[" + UidA + Bcc(UidA) + "]";
            else if (body.StartsWith("C830"))
                return "[" + Read(BlocksA, body, 4, 1) + "]";
            else if (body.StartsWith("CE0"))
            {
                Emulation = (body[3] == '0' ? "A " : "B ") + body.Substring(4);
                Console.WriteLine("card emulation on: type " + Emulation);
            }
            else if (body == "CF")
            {
                Emulation = null;
                Console.WriteLine("card emulation off");
            }
            else if (body == "EE" || body == "EF")
                P2P = body == "EE";
            else if (body.StartsWith("18"))
                return Request(body.Substring(2));
            return null;
        }

        /// <summary>
        /// A request to the tag of the chosen protocol.
        /// </summary>
        private String Request(String req)
        {
            switch (Protocol)
            {
                case "08":
                case "09":
                    if (req.StartsWith("30"))
                        return "[" + Read(BlocksA, req, 2, 4) + "]";
                    if (req.StartsWith("A2"))
                        Write(BlocksA, req, 2);
                    break;
                case "0C":
                    if (req == "0600" || req.StartsWith("0E"))
                        return "[" + ChipIdB + "]";
                    if (req == "0B")
                        return "[" + UidB + "]";
                    if (req.StartsWith("08"))
                        return "[" + Read(BlocksB, req, 2, 1) + "]";
                    if (req.StartsWith("09"))
                        Write(BlocksB, req, 2);
                    break;
                case "00":
                    // the flags byte comes first
                    if (req.Substring(2, 2) == "20")
                        return "[00" + Read(Blocks15693, req, 4, 1) + "]";
                    if (req.Substring(2, 2) == "21")
                    {
                        Write(Blocks15693, req, 4);
                        return "[00]";
                    }
                    break;
                case "1A":
                    if (req == "0600FFFF0000")
                        return "[1201" + IDm + PMm + "]";
                    // the block address is request byte 15
                    if (req.StartsWith("1006"))
                        return "[1D07" + IDm + "000001" + Read(BlocksFelica, req, 30, 1) + "]";
                    if (req.StartsWith("2008"))
                    {
                        Write(BlocksFelica, req, 30);
                        return "[0C09" + IDm + "0000]";
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// count blocks from the address that stands at pos in the request on.
        /// </summary>
        private static String Read(String[] blocks, String req, int pos, int count)
        {
            int block = Convert.ToInt32(req.Substring(pos, 2), 16);
            String ret = "";
            for (int i = 0; i < count; i++)
                ret += blocks[(block + i) % blocks.Length];
            return ret;
        }

        /// <summary>
        /// Stores the data after the address that stands at pos in the request.
        /// </summary>
        private static void Write(String[] blocks, String req, int pos)
        {
            int block = Convert.ToInt32(req.Substring(pos, 2), 16) % blocks.Length;
            blocks[block] = req.Substring(pos + 2).PadRight(blocks[block].Length, '0').Substring(0, blocks[block].Length);
        }

        private static String Bcc(String uid)
        {
            int bcc = 0;
            for (int i = 0; i < uid.Length; i += 2)
                bcc ^= Convert.ToInt32(uid.Substring(i, 2), 16);
            return bcc.ToString("X2");
        }
    }
}
