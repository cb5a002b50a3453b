/*
 * Checks that EC returns text sent while it is open, keeps nothing sent while it is closed, and
 * hands back at most 64 characters per read.
 */
using ZenvoLix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Through the RS232Flash.dll stand-in, which hands back the packets written.
    /// </summary>
    public class EcTests
    {
        [Fact]
        public void SentTextIsReadBack()
        {
            EC ec = new EC();
            ec.Open();
            Assert.True(ec.IsOpen);
            // Five is exactly the length of hello, so the text comes back whole.
            ec.ReadBufferSize = 5;
            ec.Send("hello");
            Assert.Equal("hello", ec.ReadPort());
            ec.Close();
            Assert.False(ec.IsOpen);
        }

        [Fact]
        public void ClosedEcSendsAndReadsNothing()
        {
            EC ec = new EC();
            ec.ReadBufferSize = 5;
            ec.Send("hello");
            Assert.Equal("", ec.ReadPort());
            ec.Open();
            ec.Send("world");
            // Only world is read, so the hello sent while the port was closed was dropped, not
            // queued.
            Assert.Equal("world", ec.ReadPort());
            ec.Close();
        }

        [Fact]
        public void ReadGivesWhatWasReceived()
        {
            EC ec = new EC();
            ec.Open();
            ec.ReadBufferSize = 100;
            Assert.Equal("", ec.ReadPort());
            ec.Send("hello");
            Assert.Equal("hello", ec.ReadPort());
            ec.Send(new string('x', 70));
            // Only 64 of the 70 characters come back, even with a 100-character buffer.
            Assert.Equal(new string('x', 64), ec.ReadPort());

            ec.Send("hi");
            byte[] buffer = new byte[64];
            int count = 0;
            // Read reports the two bytes of hi, then returns false and resets count to 0 once
            // nothing is left.
            Assert.True(ec.Read(ref buffer, 0, ref count));
            Assert.Equal(2, count);
            Assert.False(ec.Read(ref buffer, 0, ref count));
            Assert.Equal(0, count);
            ec.Close();
        }
    }
}
