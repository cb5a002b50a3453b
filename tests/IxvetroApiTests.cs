/*
 * Pins down the byte layout that command_Click builds around a text, and how ShowData gathers
 * frame pieces across calls into text.
 */
using pcp2p;
using System.Text;
using Xunit;

namespace Tests
{
    public class IxvetroApiTests
    {
        [Fact]
        public void CommandClickFramesTheText()
        {
            IxvetroApi api = new IxvetroApi();
            // 09 counts the nine record bytes after it, and 05 counts the status byte, the two
            // language bytes and the two text bytes.
            Assert.Equal(new byte[] { 0x65, 0xfe, 0x09, 0xd1, 0x01, 0x05, 0x54, 0x02, 0x65, 0x6e, 0x68, 0x69 }, api.command_Click("hi"));
            Assert.Null(api.command_Click(""));
            // A code above 0xFF is sent as two bytes, and the lengths count them.
            Assert.Equal(new byte[] { 0x65, 0xfe, 0x09, 0xd1, 0x01, 0x05, 0x54, 0x02, 0x65, 0x6e, 0x20, 0xac }, api.command_Click("\u20ac"));
        }

        [Fact]
        public void ShowDataGivesTheTextOfAWholeFrame()
        {
            byte[] frame = { 0xd1, 0x01, 0x05, 0x54, 0x02, 0x65, 0x6e, 0x68, 0x69 };
            Assert.Equal("enhi", new IxvetroApi().ShowData(frame));

            IxvetroApi api = new IxvetroApi();
            // Four bytes give nothing until the rest comes, so pieces carry over between calls.
            Assert.Equal("", api.ShowData(frame[..4]));
            Assert.Equal("enhi", api.ShowData(frame[4..]));

            api = new IxvetroApi();
            // The 65 FE 09 header is dropped, and the start of the record waits for the last three
            // bytes.
            Assert.Equal("", api.ShowData(new byte[] { 0x65, 0xfe, 0x09, 0xd1, 0x01, 0x05, 0x54, 0x02, 0x65 }));
            Assert.Equal("enhi", api.ShowData(frame[6..]));

            api = new IxvetroApi();
            // A record with 02 in its second byte yields nothing and leaves no bytes behind, since
            // the whole frame after it reads cleanly.
            Assert.Equal("", api.ShowData(new byte[] { 0xd1, 0x02, 0x05, 0x54, 0x02, 0x65, 0x6e, 0x68, 0x69 }));
            Assert.Equal("enhi", api.ShowData(frame));
        }

        [Fact]
        public void TransformTurnsHexCharactersIntoBytes()
        {
            IxvetroApi api = new IxvetroApi();
            Assert.Equal(new byte[] { 0x68, 0x69 }, api.transform(Encoding.ASCII.GetBytes("6869")));
            Assert.Null(api.transform(Encoding.ASCII.GetBytes("686")));
        }

        [Fact]
        public void TouppserUpperCasesTheWord()
        {
            Assert.Equal("HELLO", new IxvetroApi().Touppser("hello"));
        }
    }
}
