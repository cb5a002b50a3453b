/*
 * Runs NFC_Port against a Reader on its own pseudo-terminal in each test, checking what the port
 * returns and what the Reader records; by the answers expected, type 0 is ISO14443A, 1 is
 * ISO14443B, 2 is ISO15693 and 3 is FeliCa.
 */
using NfcReader;
using ZenvoLix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NFC_Port as a caller uses it, against the reader stand-in on a pseudo-terminal.
    /// </summary>
    public class NfcPortTests
    {
        /// <summary>
        /// A port that fails to open fails the test here.
        /// </summary>
        private static NFC_Port Open(Reader reader)
        {
            NFC_Port port = new NFC_Port();
            port.Init(reader.Path);
            Assert.True(port.Open());
            return port;
        }

        [Fact]
        public void ConnectsOnlyToAPortThatExists()
        {
            NFC_Port port = Open(new Reader(null));
            Assert.True(port.Close());

            NFC_Port none = new NFC_Port();
            // Opening a path with nothing behind it returns false instead of throwing.
            none.Init("/tmp/no-such-port");
            Assert.False(none.Open());
        }

        [Fact]
        public void GetUIDGivesThePolledUID()
        {
            Reader reader = new Reader(null);
            NFC_Port port = Open(reader);
            port.start_polling_uid();
            // The Reader reports the UID every 250 ms while polling is on and the port is open, so
            // 600 ms allows two reports.
            System.Threading.Thread.Sleep(600);
            Assert.Equal(reader.UidA, port.GetUID());
            Assert.True(port.Close());
        }

        [Theory]
        [InlineData(0, "CAFE0123", "", "CAFE0123000000000000000000000000")]
        [InlineData(1, "CAFE0123", "CAFE0123", "CAFE0123")]
        [InlineData(2, "CAFE0123", "", "00CAFE0123")]
        [InlineData(3, "00112233445566778899AABBCCDDEEFF", "0C09012E4CD1A2B3C4D50000", "00112233445566778899AABBCCDDEEFF")]
        public void WrittenBlockIsReadBack(int type, string data, string written, string read)
        {
            NFC_Port port = Open(new Reader(null));
            // Type 0 reads four 8-character blocks, so CAFE0123 comes with the zeros of blocks 05
            // to 07; type 2 keeps the 00 that leads the Reader's answer, and the type 3 write
            // gives back the Reader's answer 0C09, IDm and 0000.
            Assert.Equal(written, port.WriteBlock("04", data, type));
            Assert.Equal(read, port.ReadBlock("04", type));
            Assert.True(port.Close());
        }

        [Fact]
        public void Srix4kUIDIsRead()
        {
            Reader reader = new Reader(null);
            NFC_Port port = Open(reader);
            Assert.Equal(reader.UidB, port.get_srix4k_uid());
            Assert.True(port.Close());
        }

        [Fact]
        public void EncryptedModeReadGivesTheBlock()
        {
            Reader reader = new Reader(null);
            // Block 5 is set before the read, so a match shows the data came from the tag and not
            // from the zero fill.
            reader.BlocksA[5] = "11223344";
            NFC_Port port = Open(reader);
            Assert.Equal("11223344", port.read_14443a_M("05"));
            Assert.True(port.Close());
        }

        [Fact]
        public void CardEmulationTurnsOnAndOff()
        {
            Reader reader = new Reader(null);
            NFC_Port port = Open(reader);
            port.cea_on("01020304");
            // The Reader keeps A or B followed by the UID sent.
            Assert.Equal("A 01020304", reader.Emulation);
            port.ceb_on("05060708");
            Assert.Equal("B 05060708", reader.Emulation);
            port.ce_off();
            Assert.Null(reader.Emulation);
            Assert.True(port.Close());
        }

        [Fact]
        public void P2PTextReachesTheFarSide()
        {
            Reader reader = new Reader(null);
            NFC_Port port = Open(reader);
            port.p2p_on();
            port.Send2(new pcp2p.IxvetroApi().command_Click("hello reader"));
            port.p2p_off();
            // The Reader took the text out of the record, and P2P mode ended with p2p_off.
            Assert.Equal("hello reader", reader.LastText);
            Assert.False(reader.P2P);
            Assert.True(port.Close());
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void BadBlockAddressOrDataSendsNothing(int type)
        {
            Reader reader = new Reader(null);
            NFC_Port port = Open(reader);
            // A three-character address, or data short of an 8-character block, sends no frame, so
            // Frames stays 0.
            Assert.Equal("", port.ReadBlock("123", type));
            Assert.Equal("", port.WriteBlock("123", "CAFE0123", type));
            if (type < 3)
                Assert.Equal("", port.WriteBlock("04", "CAFE01", type));
            Assert.Equal(0, reader.Frames);
            Assert.True(port.Close());
        }
    }
}
