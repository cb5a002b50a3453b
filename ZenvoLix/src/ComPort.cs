/*
 * Wraps a System.IO.Ports.SerialPort for text exchange at 115200 baud, 8 data bits, no parity and
 * one stop bit. Init must run first, because it creates the port and stores the name that Open
 * applies, and every other member uses the port. Open swallows its failures, so callers check
 * IsOpen. Reads and writes are skipped while the port is closed.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace ZenvoLix
{
    class ComPort
    {
        private SerialPort _serialPort;
        private String _com_port = null;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="com">com端口名称，如:“COM2”</param>
        public void Init(String com)
        {
            _serialPort = new SerialPort();
            _com_port = com;
        }
        /// <summary>
        /// 读取数据
        /// </summary>
        /// <returns></returns>
        public String ReadPort()
        {
            String ret = "";
            if (_serialPort.IsOpen)
            {
                byte[] ReDatas = new byte[_serialPort.ReadBufferSize+1];
                try
                {
                    // Reads whatever is buffered, up to ReadBufferSize bytes, and decodes it as
                    // ASCII. A read that times out after the 50 ms set in Open leaves the result
                    // empty.
                    Int32 count = _serialPort.Read(ReDatas, 0, _serialPort.ReadBufferSize);
                    ret = System.Text.Encoding.ASCII.GetString(ReDatas, 0, count);
                }
                catch (TimeoutException){}
            }
            return ret;
        }

        /// <summary>
        /// 打开端口
        /// </summary>
        /// <returns></returns>
        public void Open()
        {
            // Reopening closes the port first, so the settings below apply to a fresh open.
            if (_serialPort.IsOpen)
            {
                Close();
            }
            try
            {
                _serialPort.PortName = _com_port;
                //设置串口的波特率
                _serialPort.BaudRate = 115200;
                //设置串口的奇偶校验
                _serialPort.Parity = Parity.None;

                //设置串口的数据位
                _serialPort.DataBits = 8;
                
                //设置串口的停止位
                _serialPort.StopBits = StopBits.One;
                _serialPort.Handshake = Handshake.None;
                // Short 50 ms timeouts keep a ReadPort call with no data from blocking the reply
                // loops of callers for long.
                _serialPort.ReadTimeout = 50;
                _serialPort.WriteTimeout = 50;
                // Any exception from opening is caught below and dropped, which leaves the port
                // closed. IsOpen reports the outcome.
                _serialPort.Open();//打开端口
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// 关闭端口
        /// </summary>
        /// <returns></returns>
        public void Close()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();   //关闭串口
            }
        }

        /// <summary>
        /// 端口发送数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public void Send(string data)
        {
            if (_serialPort.IsOpen)
            {
                _serialPort.Write(data);
            }
        }
         /// <summary>
        /// 端口发送byte[]数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public void Send2(byte[] data)
        {
            if (_serialPort.IsOpen)
            {
                _serialPort.Write(data,0,data.Length);
            }
        }
        
        /// <summary>
        /// 返回端口状态
        /// </summary>
        /// <returns></returns>
        public Boolean IsOpen()
        {
            return _serialPort.IsOpen;
        }
    }
}
