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
            Assert.Equal("world", ec.ReadPort());
            ec.Close();
        }
    }
}
