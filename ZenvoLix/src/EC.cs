using System;
using System.Runtime.InteropServices;

namespace ZenvoLix
{
    /// <summary>
    /// DLL文件的接口
    /// </summary>
    public class EC
    {
        [DllImport("RS232Flash.dll")]
        private static extern bool Open_ECDLL();
        [DllImport("RS232Flash.dll")]
        private static extern bool Close_ECDLL();

        /// <summary>
        /// 读写数据
        /// </summary>
        /// <param name="bRWFlag">TRUE: 写数据；FALSE: 读数据</param>
        /// <param name="pRWInfo">_PARAMS_RW_INFO</param>
        /// <returns></returns>
        [DllImport("RS232Flash.dll")]
        private static extern bool RWData(bool bRWFlag, IntPtr pRWInfo);

        /// <summary>
        /// 设备是否打开，打开后可以进行数据读写
        /// </summary>
        public bool IsOpen;
        /// <summary>
        /// 读缓存器的大小，有可能没来得及全部读取
        /// </summary>
        public int ReadBufferSize;

        /// <summary>
        /// 调用DLL中的Wrapper函数
        /// </summary>
        /// <param name="managedObj">数据信息</param>
        /// <param name="RW">TRUE: 写数据；FALSE: 读数据</param>
        /// <returns>成功失败</returns>
        public static bool CallFunction(ref _PARAMS_RW_INFO managedObj, Boolean RW)
        {
            // Stays false unless the native write or read succeeds.
            Boolean retVale = false;
            if (RW)
            {
                IntPtr pnt;
                // The marshalled size is the 4-byte count plus the fixed 64-byte array, so 68
                // bytes for every call.
                int size = Marshal.SizeOf(managedObj);
                pnt = Marshal.AllocHGlobal(size);
                // The struct is copied into unmanaged memory because the native function takes a
                // raw pointer, not a managed object.
                Marshal.StructureToPtr(managedObj, pnt, true);
                retVale = ZenvoLix.EC.RWData(RW,pnt);
                // The unmanaged block is freed right after the call, so the native side must not
                // keep the pointer.
                Marshal.FreeHGlobal(pnt);
                pnt = IntPtr.Zero;
            }
            else
            {
                IntPtr pnt;
                int size = Marshal.SizeOf(managedObj);
                pnt = Marshal.AllocHGlobal(size);
                // The native function fills the block itself, so managedObj's contents are not
                // copied in before a read.
                if (ZenvoLix.EC.RWData(RW, pnt))
                {
                    managedObj = (_PARAMS_RW_INFO)Marshal.PtrToStructure(pnt, typeof(_PARAMS_RW_INFO));
                    retVale = true;
                }
                else
                    retVale = false;
                Marshal.FreeHGlobal(pnt);
                pnt = IntPtr.Zero;
            }
            return retVale;
        }
        /// <summary>
        /// 发数据
        /// </summary>
        /// <param name="data">数据</param>
        public void Send(String data)
        {
            if (IsOpen)
            {
                this.Write(data);
            }
        }
        /// <summary>
        /// 接收数据
        /// </summary>
        /// <returns>数据</returns>
        public String ReadPort()
        {
            String recData = "";
            if (IsOpen)
            {
                // Fixed 64 KiB scratch buffer; a successful read replaces it with the 64-byte
                // data array.
                byte[] buffer = new byte[65535];
                int count = ReadBufferSize;
                try
                {
                    // Exceptions other than TimeoutException pass up to the caller.
                    this.Read(ref buffer, 0, ref count);
                    // Decodes the bytes that the native read reported, at most ReadBufferSize of
                    // them. With a size of 0, or nothing read, the result is an empty string.
                    recData = System.Text.Encoding.ASCII.GetString(buffer, 0, Math.Min(count, ReadBufferSize));
                }
                catch (TimeoutException) { }
            }
            return recData;
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="buffer">缓存</param>
        /// <param name="offset">缓存偏移量</param>
        /// <param name="count">总数量；返回实际读到的数量</param>
        /// <returns>成功失败</returns>
        public bool Read(ref byte[] buffer, int offset, ref int count)
        {
            // A new struct is used on each call, so nothing from an earlier read or write remains
            // in it.
            _PARAMS_RW_INFO pRWInfo = new _PARAMS_RW_INFO();
            pRWInfo.Data = buffer;
            bool ret = CallFunction(ref pRWInfo, false);
            buffer = pRWInfo.Data;
            // The caller gets the count that the native read reported, 0 when it failed.
            count = pRWInfo.dwRWSize;
            return ret;
        }
        /// <summary>
        /// 写数据
        /// </summary>
        /// <param name="buffer">数据</param>
        public void Write(String buffer)
        {
            _PARAMS_RW_INFO pRWInfo = new _PARAMS_RW_INFO();
            // The native struct holds exactly 64 data bytes, so the payload is cut or zero-padded
            // to that length.
            byte[] datas = new byte[64];
            // ASCII encoding: characters above 0x7F are sent as '?'.
            pRWInfo.Data = System.Text.Encoding.ASCII.GetBytes(buffer);
            // Holds the string length, at most the 64 bytes that are sent.
            pRWInfo.dwRWSize = Math.Min(buffer.Length, 64);
            for (int i = 0; i < 64; i++)
            {
                if (i < buffer.Length)
                    datas[i] = pRWInfo.Data[i];
                else
                    datas[i] = 0;
            }
            pRWInfo.Data = datas;
            CallFunction(ref pRWInfo, true);
        }
        //打开设备
        public void Open()
        {
            // IsOpen takes the native result directly, so a failed open leaves the device marked
            // closed.
            IsOpen = Open_ECDLL();
        }
        //关闭设备
        public void Close()
        {
            // Close_ECDLL returns true on success, so IsOpen becomes false only when the close
            // worked.
            IsOpen = !Close_ECDLL();
        }

        /// <summary>
        /// 用于收发信息的结构体
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _PARAMS_RW_INFO
        {
            public Int32 dwRWSize;		//读写的数据个数
            /// <summary>
            /// SizeConst must match the native buffer length; Write fills exactly this many bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] Data;	//读写数据缓冲区 [64]
        };

        private static void log(string msg)
        {
            try
            {
                System.IO.File.AppendAllText("log.txt", msg + Environment.NewLine);
            }
            catch { }
        }
    }
}
