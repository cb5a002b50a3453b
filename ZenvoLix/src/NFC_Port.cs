/*
 * Drives an NFC reader by sending ASCII hex command strings and parsing bracketed replies, over
 * the serial ComPort or the EC device as chosen by isEc. Public operations such as ReadBlock,
 * WriteBlock and get_srix4k_uid issue fixed command sequences through three senders. Send drains
 * and discards the reply, while SendForUID and SendForKEY collect it and take the first field
 * inside '[' and ']'. Each sender passes the command through ConvertEscapeSequences, sleeps for
 * the given delay, then reads, and the shared count field bounds the reply loops. Many card
 * operations end with start_polling_uid. On the serial path Init and Open must come before any
 * command.
 */
using System;
using System.Linq;

namespace ZenvoLix
{
    public class NFC_Port
    {
        private ComPort cp;
        /// <summary>
        /// Iteration counter shared by the reply loops. It is reset to 0 before each use and caps
        /// ReciveUID and ReciveKEY at four passes.
        /// </summary>
        private int count;
        private EC ec;
        /// <summary>
        /// Selects the transport for every send and read: true uses ec, false uses cp.
        /// </summary>
        private Boolean isEc;
        /// <summary>
        /// 初始化
        /// </summary>
        public NFC_Port()
        {
            // Only the ComPort object is created here. Its SerialPort comes into existence in
            // Init.
            cp = new ComPort();
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="COM">串口名称</param>
        public void Init(string COM)
        {
            cp.Init(COM);
        }
        /// <summary>
        /// 打开串口
        /// </summary>
        /// <returns></returns>
        public Boolean Open()
        {
            // Returns the device state after the attempt, so false means the open did not succeed.
            if (isEc)
            {
                ec.Open();
                return ec.IsOpen;
            }
            else
            { 
                cp.Open();
                return cp.IsOpen();
            }
        }
        /// <summary>
        /// 关闭串口
        /// </summary>
        /// <returns></returns>
        public Boolean Close()
        {
            // Returns true when the device reports closed after the attempt.
            if (isEc)
            {
                ec.Close();
                return !ec.IsOpen;
            }
            else
            {
                cp.Close();
                return !cp.IsOpen();
            }
        }
        /// <summary>
        /// 获取UID
        /// </summary>
        /// <returns>UID</returns>
        public string GetUID()
        {
            // Sends nothing. It parses whatever reply text is already waiting and returns empty
            // when none is there.
            count = 0;
            return ReciveUID();
        }
        /// <summary>
        /// 获取版本和日期
        /// </summary>
        /// <param name="Block">数据块的地址</param>
        /// <returns>块数据</returns>
        private string ReadFWDate(string Block)
        {
            // Block is not used. The result is the bracketed field of the reply to the last
            // command, and the replies to the earlier commands are drained.
            Send("010C00030410002101000000", 100);
            Send("0109000304F0000000", 100);
            Send("0109000304F1FF0000", 100);
            return SendForUID("0108000304FF0000", 100);
        }

        #region ISO14443A/B 15693 Felica 通用
        /// <summary>
        /// 读数据块
        /// </summary>
        /// <param name="Block">数据块的地址</param>
        /// <param name="type">0：14443a；1：14443b；2：15693 3：felica</param>
        /// <returns>块数据</returns>
        public string ReadBlock(string Block, int type)
        {
            // Any type other than 0, 1 or 2, negative values included, falls through to the Felica
            // read.
            if (type == 0)
                return read_14443a(Block);
            else if (type == 1)
                return read_14443b(Block);
            else if (type == 2)
                return t15693_read(Block);
            else
                return felica_read(Block);
        }
        /// <summary>
        /// 写数据块
        /// </summary>
        /// <param name="Block">数据块的地址</param>
        /// <param name="Data">块数据</param>
        /// <param name="type">0：14443a；1：14443b；2：15693 3：felica</param>
        /// <returns>返回信息</returns>
        public string WriteBlock(string Block, string Data, int type)
        {
            // As in ReadBlock, any type other than 0, 1 or 2 goes to the Felica write.
            if (type == 0)
                return write_14443a(Block, Data);
            else if (type == 1)
                return write_14443b(Block, Data);
            else if (type == 2)
                return t15693_write(Block, Data);
            else
                return felica_write(Block, Data);
        }

        #endregion

        #region ISO15693卡特定操作
        /// <summary>
        /// 读数据块
        /// </summary>
        /// <param name="block">数据块的地址</param>
        /// <returns>块数据</returns>
        private string t15693_read(string block)
        {
            string flag = "00";
            string ret = "";
            // Block must be exactly two characters, for example "05". Otherwise nothing is sent
            // and the result is empty.
            if (block.Length == 2)
            {
                Send("010C00030410002101000000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                // The read command is built by concatenating flag and block into fixed text. The
                // first bracketed field of its reply is the result.
                ret = SendForUID("010B00030418" + flag + "20" + block + "0000", 100);
                start_polling_uid();
            }
            return ret;
        }

        private string t15693_write(string block, string data)
        {
            string flag = "40";
            // Block must be two characters and data eight, or nothing is sent. The result is empty
            // either way.
            if ((block.Length == 2) && (data.Length == 8))
            {
                Send("010C00030410002101000000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                Send("010F00030418" + flag + "21" + block + data + "0000", 100);
                start_polling_uid();
            }
            return "";
        }
        #endregion

        #region Felica特定操作
        /// <summary>
        /// 读数据
        /// </summary>
        /// <param name="block">地址</param>
        /// <returns></returns>
        private string felica_read(string block)
        {
            string ret = "";
            if (block.Length == 2)
            {
                SendForUID("0108000304FC0000", 100);
                SendForUID("010C000304100021011A0000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                string UID = SendForUID("010E000304180600FFFF00000000", 100);
                // The reply must be longer than 18 characters. Characters 4 through 17 (14
                // characters) are taken and embedded in the read command below.
                if (UID.Length > 18)
                {
                    UID = UID.Substring(4, 14);
                    SendForUID("010E000304180600FFFF00000000", 100);
                    ret = SendForUID("0118000304181006" + UID + "000109000180" + block + "0000", 100);
                    // A reply longer than 57 characters yields characters 26 through 57, which is
                    // 32 characters. A shorter reply gives an empty result, and polling is then
                    // not restarted.
                    if (ret.Length > 57)
                    {
                        ret = ret.Substring(26, 32);
                        start_polling_uid();
                    }
                    else
                    {
                        ret = "";
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// 写数据
        /// </summary>
        /// <param name="block">地址</param>
        /// <param name="data">数据</param>
        /// <returns></returns>
        private string felica_write(string block, string data)
        {
            string ret = "";
            if (block.Length == 2)
            {
                SendForUID("0108000304FC0000", 100);
                SendForUID("010C000304100021011A0000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                string UID = SendForUID("010E000304180600FFFF00000000", 100);
                if (UID.Length > 18)
                {
                    UID = UID.Substring(4, 14);
                    SendForUID("010E000304180600FFFF00000000", 100);
                    // Data shorter than 32 characters is padded on the right with '0', so "AB"
                    // becomes "AB" followed by 30 zeros. Longer data is sent unchanged.
                    while (data.Length < 32)
                    {
                        data += "0";
                    }
                    // The result is the parsed reply to this write command. Polling restarts only
                    // when a long enough UID reply was seen.
                    ret = SendForUID("0128000304182008" + UID + "000109000180" + block + data + "0000", 100);
                    start_polling_uid();
                }
            }
            return ret;
        }

        /// <summary>
        /// Sends the same setup sequence that opens felica_read and felica_write, but through Send,
        /// so every reply is discarded.
        /// </summary>
        private void felica_set_protocol(){
            Send("0108000304FC0000", 100);
            Send("010C000304100021011A0000", 100);
            Send("0109000304F0000000", 100);
            Send("0109000304F1FF0000", 100);  
        }

        private string felica_check_picc(){
            // Expects a reply of at least four characters. The first four are dropped and the rest
            // is returned.
            string picc_uid = SendForUID("010E000304180600FFFF00000000", 100);
            picc_uid = picc_uid.Substring(4);
            return picc_uid;
        }
        #endregion

        #region ISO14443a/b通用
        /// <summary>
        /// It's important to put the device in P2P mode.
        /// </summary>
        public void p2p_on()
        {
            Send("0108000304EE0000", 100);
        }
        /// <summary>
        /// leave P2P mode.
        /// </summary>
        public void p2p_off()
        {
            Send("0108000304EF0000", 100);
        }

        private void stop_polling_uid()
        {
            Send("0108000304FF0000", 100);
        }
        /// <summary>
        /// resume the ID polling.
        /// </summary>
        public void start_polling_uid()
        {
            Send("0108000304CA0000", 100);
        }
        /// <summary>
        /// Start Type A card emulation with the given UID.
        /// </summary>
        /// <param name="uid">uid2</param>
        public void cea_on(string uid)
        {
            // uid is placed between a fixed prefix and suffix as given; its length is not checked.
            Send("010D000304CE00" + uid + "0000", 100);
        }
        /// <summary>
        /// To emulate Type B Passive, the reader must write UID to the device
        /// </summary>
        /// <param name="uid">uid2</param>
        public void ceb_on(string uid)
        {
            Send("010D000304CE01" + uid + "0000", 100);
        }
        /// <summary>
        /// close card emulation
        /// </summary>
        public void ce_off()
        {
            Send("0108000304CF0000", 100);
        }
        #endregion

        #region Functions to read/write ICODE SLI-X 4K PICC
        /// <summary>
        /// Read data from the block in encrypted mode.
        /// </summary>
        /// <param name="Block">Block address</param>
        /// <returns>block data</returns>
        public string read_14443a_M(string Block)
        {
            string uid = "";
            string t14443a_select_flags = "00";
            string ret = "";
            /*Type A HS command*/
            Send("0108000304FD0000", 100);
            /*starts communication with an ISO/IEC 14443 Type A tag*/
            Send("010A0003041000010000", 100);
            /*RF interface mode: 00*/
            Send("010C00030410002101080000", 100);
            // The parsed reply here becomes the uid that is spliced into the later command-buffer
            // writes.
            uid = SendForUID("0109000304A0010000", 100);
            Send("010A0003041000200000", 100);
            /*disable automatic ack*/
            Send("010A0003041850000000", 100);
            /*write uid[PCB] to the command buffer*/
            Send("010D000304A2" + uid + "0000", 100);
            /*write SELECT_FLAGS to the command buffer*/
            Send("010E000304C0" + t14443a_select_flags + "0000", 100);
            /*write BLOCK to the command buffer*/
            Send("010F000304C160" + Block + uid + "0000", 100);
            /*send command to ICODE SLI-X 4K PICC with encry inside*/
            Send("010C000304C23D6E98990000", 200);
            // The final command waits 200 ms, and its parsed reply is the result. The replies to
            // all earlier commands are drained.
            ret = SendForUID("010A000304C830" + Block + "0000", 200);
            return ret;
        }
        /// <summary>
        /// Write data to the block in encrypted mode.
        /// </summary>
        /// <param name="Block">Block address</param>
        /// <param name="Data">4 bytes</param>
        private string write_14443a_m(string Block, string Data)
        {
            string uid = "";
            string t14443a_select_flags = "00";
            Send("010C00030410002101090000", 100);
            Send("0109000304F0000000", 100);
            Send("0109000304F1FF0000", 100);
            // As in read_14443a_M, this reply supplies the uid for the command-buffer writes that
            // follow.
            uid = SendForUID("0109000304A0010000", 100);
            /*Type A HS command*/
            Send("0108000304FD0000", 100);
            /*starts communication with an ISO/IEC 14443 Type A tag*/
            Send("010A0003041000010000", 100);
            /*RF interface mode: 00*/
            Send("010C00030410002101080000", 100);
            /*disable automatic ack*/
            Send("010A0003041850000000", 100);
            /*write uid to the command buff*/
            Send("010D000304A2" + uid + "0000", 100);
            /*write SELECT_FLAGS to the command buffer*/
            Send("010E000304C0" + t14443a_select_flags + "0000", 100);
            /*write BLOCK to the command buffer*/
            Send("010F000304C160" + Block + uid + "0000", 100);
            /*send command to ICODE SLI-X 4K PICC with encry inside*/
            Send("010C000304C23D6E98990000", 100);
            Send("010A000304C8A0" + Block + "0000", 100);
            Send("0118000304C8" + Data + "0000", 100);
            // Always returns empty. The replies to both data commands are drained.
            return "";
        }

        /// <summary>
        /// Read data from the block of an ISO14443 A PICC.
        /// </summary>
        /// <param name="Block">Block address, 2 hex characters</param>
        /// <returns>block data</returns>
        public string read_14443a(string Block)
        {
            string ret = "";
            // Block must be exactly two characters; otherwise nothing is sent and the result is
            // empty.
            if (Block.Length == 2)
            {
                SendForUID("0108000304FC0000", 100);
                Send("010C00030410002101090000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                Send("0109000304A0010000", 100);
                // Only the reply to this read command is returned. The earlier replies are drained
                // or, for the first command, parsed and dropped.
                ret = SendForUID("010A0003041830" + Block + "0000", 100);
                start_polling_uid();
            }
            return ret;
        }
        /// <summary>
        /// Write data to the block of an ISO14443 A PICC.
        /// </summary>
        /// <param name="Block">Block address, 2 hex characters</param>
        /// <param name="Data">4 bytes</param>
        /// <returns>always empty</returns>
        private string write_14443a(string Block, string Data)
        {
            string ret = "";
            if ((Block.Length == 2) && (Data.Length == 8))
            {
                SendForUID("0108000304FC0000", 100);
                Send("010C00030410002101090000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                Send("0109000304A0010000", 100);
                // The block is read before the write and that reply is dropped. The write's reply
                // is parsed but not returned, so the result is always empty.
                SendForUID("010A0003041830" + Block + "0000", 100);
                SendForUID("010E00030418A2" + Block + Data + "0000", 100);
                start_polling_uid();
            }
            return ret;
        }
        #endregion

        #region Get SRIX4K UID
        /// <summary>
        /// 读取Uid
        /// </summary>
        /// <returns>Uid</returns>
        public String get_srix4k_uid()
        {
            string key = "";
            string uid = "";
            SendForUID("0108000304FC0000", 100);
            SendForUID("010C000304100021010C0000", 100);
            /*RF interface mode: 01*/
            Send("0109000304F0000000", 100);
            Send("0109000304F1FF0000", 100);
            // SendForKEY accepts a bracketed field of one or more characters, but only a
            // two-character key continues. Otherwise uid stays empty and polling is not restarted.
            key = SendForKEY("010A0003041806000000", 100);
            if (key.Length == 2)
            {
                Send("010A000304180E" + key + "0000", 100);
                uid = SendForUID("0109000304180B0000", 100);
                start_polling_uid();
            }
            return uid;
        }
        #endregion

        #region ISO14443B
        /// <summary>
        /// Read data from the block.
        /// </summary>
        /// <param name="block">Block address</param>
        /// <returns>block data</returns>
        public string read_14443b(string block)
        {
            string key = "";
            string ret = "";
            if (block.Length == 2)
            {
                SendForUID("0108000304FC0000", 100);
                SendForUID("010C000304100021010C0000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                key = SendForKEY("010A0003041806000000", 100);
                if (key.Length == 2)
                {
                    Send("010A000304180E" + key + "0000", 100);
                    SendForUID("0109000304180B0000", 100);
                    // The key command is sent again before the read, and its reply is drained.
                    Send("010A000304180E" + key + "0000", 100);
                    ret = SendForUID("010A0003041808" + block + "0000", 100);
                    start_polling_uid();
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes data to the block.
        /// </summary>
        /// <param name="block">Block address</param>
        /// <param name="data">4 bytes</param>
        /// <returns>block data read back</returns>
        public string write_14443b(string block, string data)
        {
            string key = "";
            string ret = "";
            if ((block.Length == 2) && (data.Length == 8))
            {
                SendForUID("0108000304FC0000", 100);
                SendForUID("010C000304100021010C0000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                key = SendForKEY("010A0003041806000000", 100);
                if (key.Length == 2)
                {
                    Send("010A000304180E" + key + "0000", 100);
                    SendForUID("0109000304180B0000", 100);
                    Send("010A000304180E" + key + "0000", 100);
                    Send("010E0003041809" + block + data + "0000", 100);
                    // After the write, the same block is read back and that reply is returned.
                    ret = SendForUID("010A0003041808" + block + "0000", 100);
                    start_polling_uid();
                }
            }
            return ret;
        }

        /// <summary>
        /// to ultralight
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        private string ul_read(string block)
        {
            /*Type A HS command*/
            Send("0108000304FF0000", 100);
            Send("0108000304FD0000", 100);
            /*starts communication with an ISO/IEC 14443 Type A tag*/
            Send("010A0003041000010000", 100);
            /*RF interface mode: 00*/
            Send("010C00030410002101080000", 100);
            Send("0109000304A0010000", 100);
            String ret = SendForUID("010A0003041830" + block + "0000", 100);
            /*计数器无字节填充的处理*/
            ret = ret.Substring(0, 8);
            return ret;
        }

        private void ul_write(string block, string data)
        {
            /*Type A HS command*/
            Send("0108000304FD0000", 100);
            /*starts communication with an ISO/IEC 14443 Type A tag*/
            Send("010A0003041000010000", 100);
            /*RF interface mode: 00*/
            Send("010C00030410002101080000", 100);
            Send("0109000304A0010000", 100);
            Send("010A0003041830" + block + "0000", 100);
            /*disable automatic ack*/
            Send("010A00030418A0000000", 100);
            // data is followed by a fixed run of filler bytes inside the same command.
            Send("011800030418" + data + "05060708090A0B0C0D0E0F110000", 100);
        }

        private string getInfo()
        {
            return SendForUID("010A00030418002B0000", 100);
        }
        private string getInfoWithUID(string uid)
        {
            return SendForUID("011200030418202B"+uid+"0000", 100);
        }
        private void WriteAFI(string AFI)
        {
            Send("010B000304184027" + AFI + "0000", 100);
        }
        private void WriteDSFID(string DSFID) 
        {
            Send("010B000304184029" + DSFID+"0000", 100);
        }
        private void LockBlock(string Block)
        {
            // The reply is parsed and then dropped.
            SendForUID("010B000304184022" + Block + "0000", 100);
        }
        #endregion
        /// <summary>
        /// Parses a character that occurs in a command to a decimal number.
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private static int GetHexDigit(char c)
        {
            // Accepts either case and maps any non-hex character to 0. For example, 'b' gives 11
            // and 'g' gives 0.
            if ('0' <= c && c <= '9')
                return c - '0';

            if ('a' <= c && c <= 'f')
                return c - 'a' + 10;

            if ('A' <= c && c <= 'F')
                return c - 'A' + 10;
            else
                return 0;
        }
        /// <summary>
        /// 解析命令中的转义序列（\n、\r、\t、\xHH），其余字符原样保留。
        /// 字符串从左到右处理。
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private string ConvertEscapeSequences(String s)
        {
            // Works as a small state machine. A backslash switches to ESCAPED_CHAR, and "x" then
            // consumes the next two characters as one byte, so "\x41" yields 'A'. The fixed
            // commands in this class contain no backslash and pass through unchanged.
            Expecting expecting = Expecting.ANY;
            int hex_digit_value = 0;
            String ret = "";
            foreach (char c in s)
                switch (expecting)
                {
                    case Expecting.ANY:
                        if (c == '\\')
                            expecting = Expecting.ESCAPED_CHAR;
                        else
                        {
                            // Hex digits and all other characters are handled alike: each one is
                            // appended as is.
                            if (c >= '0' && c <= '9')
                            { }
                            else if (c >= 'A' && c <= 'F')
                            { }
                            else if (c >= 'a' && c <= 'f')
                            { }
                            /*接收到的数据原样保留*/
                            else
                            {
                            }
                            //增加实际输出的数据的大小
                            hex_digit_value++;
                            ret += c;

                        }
                        break;
                    case Expecting.ESCAPED_CHAR:
                        if (c == 'x')
                            expecting = Expecting.HEX_1ST_DIGIT;
                        else
                        {
                            // n, r and t map to control characters. Any other character, including
                            // 's' and a second backslash, is appended without its backslash, so
                            // "\q" yields "q".
                            char cprime = c;
                            switch (c)
                            {
                                case 'n':
                                    cprime = '\n';
                                    break;
                                case 'r':
                                    cprime = '\r';
                                    break;
                                case 't':
                                    cprime = '\t';
                                    break;
                                case 's':
                                    break;/*原样解析*/
                                default:
                                    break;/*原样解析斜杠*/
                            }
                            ret += cprime;
                            expecting = Expecting.ANY;
                        }
                        break;
                    case Expecting.HEX_1ST_DIGIT:
                        // Non-hex characters count as 0 here, so "\xG1" yields the character with
                        // code 1.
                        hex_digit_value = GetHexDigit(c) * 16;
                        expecting = Expecting.HEX_2ND_DIGIT;
                        break;
                    case Expecting.HEX_2ND_DIGIT:
                        hex_digit_value += GetHexDigit(c);
                        ret += (char)hex_digit_value;
                        expecting = Expecting.ANY;
                        break;
                }
            // A string that ends in a lone backslash or an incomplete \x escape loses those
            // trailing characters.
            return ret;
        }
        /// <summary>
        /// 读key
        /// </summary>
        /// <param name="command">参数命令</param>
        /// <param name="delay">延迟</param>
        /// <returns></returns>
        private String SendForKEY(String command, int delay)
        {
            if (command.Length > 0)
            {
                command = ConvertEscapeSequences(command);
                if (isEc)
                {
                    ec.Send(command);
                }
                else
                {
                    cp.Send(command);
                }
                if (delay > 0)
                {
                    System.Threading.Thread.Sleep(delay);
                }
                // Unlike Send, the reply is not drained. ReciveKEY parses it for a key.
                count = 0;
                return ReciveKEY();
            }
            return "";
        }
        private String ReciveKEY()
        {
            string Ret = "";
            string buffer = "";
            if (isEc)
            {
                buffer = ec.ReadPort();
            }
            else
            {
                buffer = cp.ReadPort();
            }
            count = 0;
            // The loop runs only while the last read returned data, at most four times, with 20 ms
            // pauses. Until a key is found, new text is appended so that a reply split across
            // reads can still be parsed; afterwards each read replaces the buffer, which drains
            // the rest of the reply.
            while ((buffer.Length > 0x00) && count < 4)
            {//暂时未接收到UID
                if (Ret == "")
                {
                    Ret = parser_KEY(buffer);
                }
                System.Threading.Thread.Sleep(20);
                if (isEc)
                {//已经接收到了UID
                    if (Ret == "")
                        buffer += ec.ReadPort();
                    else
                        buffer = ec.ReadPort();
                }
                else
                {
                    if (Ret == "")
                        buffer += cp.ReadPort();
                    else
                        buffer = cp.ReadPort();
                }
                count++;
            }
            return Ret;
        }
        /// <summary>
        /// 根据"[xx,yy]"模式解析Key
        /// </summary>
        /// <param name="stream">数据流</param>
        /// <returns></returns>
        private String parser_KEY(String stream)
        {
            // Only the first '[' and the first ']' after it are looked at; later pairs in the stream
            // are ignored.
            int last_index = stream.IndexOf(']');
            // If the first ']' comes before the first '[', the search resumes from '['. For
            // "]x[3A,01]" that gives begin 2 and last 8, and the result is "3A".
            int begin_index = stream.IndexOf('[');
            if (last_index < begin_index)
                last_index = stream.IndexOf(']', begin_index);
            String ret = "";
            // At least one character must lie between the brackets. The text before the first
            // comma is returned, or an empty string when nothing matches.
            if ((begin_index >= 0x00) && (last_index >= 0x00) && (last_index > begin_index) && (last_index - begin_index > 0x01))
            {
                ret = stream.Substring(begin_index + 1, last_index - begin_index - 1);
            }
            string[] arr = ret.Split(',');
            return arr[0];
        }
        /// <summary>
        /// 读UID
        /// </summary>
        /// <param name="command">参数命令</param>
        /// <param name="delay">延迟</param>
        /// <returns></returns>
        private String SendForUID(String command, int delay)
        {
            if (command.Length > 0)
            {
                command = ConvertEscapeSequences(command);
                if (isEc)
                {
                    ec.Send(command);
                }
                else
                {
                    cp.Send(command);
                }
                if (delay > 0)
                {
                    System.Threading.Thread.Sleep(delay);
                }
                count = 0;
                // Like SendForKEY, but the reply goes through the stricter UID parser.
                return ReciveUID();
            }
            return "";
        }
        /// <summary>
        /// 读版本日期
        /// </summary>
        /// <param name="command">参数命令</param>
        /// <param name="delay">延迟</param>
        /// <returns></returns>
        private String SendForString(String command, int delay)
        {
            if (command.Length > 0)
            {
                command = ConvertEscapeSequences(command);
                if (isEc)
                {
                    ec.Send(command);
                }
                else
                {
                    cp.Send(command);
                }
                if (delay > 0)
                {
                    System.Threading.Thread.Sleep(delay);
                }
                count = 0;
                // Returns the raw text of a single read, with no bracket parsing and no retry
                // loop.
                return ReciveString();
            }
            return "";
        }
        /// <summary>
        /// 发送命令，不等待读取返回值
        /// </summary>
        /// <param name="data"></param>
        public void Send2(byte[] data)
        {
            if (data.Length > 0)
            {
                // On the EC path the bytes are not sent, but the 100 ms wait still happens. An
                // empty array skips both.
                if (!isEc)
                {
                    cp.Send2(data);
                }
                System.Threading.Thread.Sleep(100);/*等100ms*/
            }
        }
        /// <summary>
        /// 发送命令，等待返回值
        /// </summary>
        /// <param name="command"></param>
        /// <param name="delay"></param>
        private void Send(String command, int delay)
        {
            if (command.Length > 0)
            {
                command = ConvertEscapeSequences(command);
                if (isEc)
                {
                    ec.Send(command);
                }
                else
                {
                    cp.Send(command);
                }
                if (delay > 0)
                {
                    System.Threading.Thread.Sleep(delay);
                }
                // Draining the reply keeps it from being appended to the buffer of a later
                // SendForUID or SendForKEY.
                Recive();
            }
        }
        /// <summary>
        /// 读
        /// </summary>
        private void Recive()
        {
            string buffer = "";
            if (isEc)
            {
                buffer = ec.ReadPort();
            }
            else
            {
                buffer = cp.ReadPort();
            }
            // Reads and discards text until a read comes back empty. With ComPort, each empty read
            // can take up to the 50 ms timeout.
            while (buffer.Length > 0x00)
            {
                if (isEc)
                {
                    buffer = ec.ReadPort();
                }
                else
                {
                    buffer = cp.ReadPort();
                }
                System.Threading.Thread.Sleep(20);
            }
        }
        /// <summary>
        /// 读版本时期
        /// </summary>
        /// <returns></returns>
        private string ReciveString()
        {
            string UID = "";
            if (isEc)
            {
                // A single read, so a reply that arrives in pieces is returned only up to what has
                // arrived.
                UID = ec.ReadPort();
            }
            else
            {
                UID = cp.ReadPort();
            }
            return UID;
        }
        /// <summary>
        /// 读UID
        /// </summary>
        /// <returns></returns>
        private string ReciveUID()
        {
            string UID = "";
            string buffer = "";
            if (isEc)
            {
                buffer = ec.ReadPort();
            }
            else
            {
                buffer = cp.ReadPort();
            }
            count = 0;
            // Same bounded loop as ReciveKEY, here paired with the UID parser.
            while ((buffer.Length > 0x00) && count < 4)
            {//暂时未接收到UID
                if (UID == "")
                {
                    UID = parser_Ti_Pro_UID(buffer);
                }
                System.Threading.Thread.Sleep(20);
                if (isEc)
                {//已经接收到了UID
                    if (UID == "")
                        buffer += ec.ReadPort();
                    else
                        buffer = ec.ReadPort();
                }
                else
                {
                    if (UID == "")
                        buffer += cp.ReadPort();
                    else
                        buffer = cp.ReadPort();
                }
                count++;
            }
            return UID;
        }
        /// <summary>
        /// 根据"[xx,yy]"模式解析UID;reader接收到的UID为"[xx,yy]"模式
        /// </summary>
        /// <param name="stream">数据流</param>
        /// <returns></returns>
        private String parser_Ti_Pro_UID(String stream)
        {
            int last_index = stream.IndexOf(']');
            int begin_index = stream.IndexOf('[');
            if (last_index < begin_index)
                last_index = stream.IndexOf(']', begin_index);
            String ret = "";
            // Needs at least seven characters between the brackets. "[E0040100,3A]" gives
            // "E0040100", while "[3A,01]", with five inside, gives an empty string.
            if ((begin_index >= 0x00) && (last_index >= 0x00) && (last_index > begin_index) && (last_index - begin_index > 0x07))
            {
                ret = stream.Substring(begin_index + 1, last_index - begin_index - 1);
            }
            string[] arr = ret.Split(',');
            return arr[0];
        }
        /// <summary>
        /// Expecting
        /// </summary>
        private enum Expecting : byte
        {
            /// <summary>
            /// ANY starts at 1, so the following states take 2, 3 and 4.
            /// </summary>
            ANY = 1,/*接收到任意字符*/
            ESCAPED_CHAR,/*接收到反斜杠0X5C，"\"*/
            HEX_1ST_DIGIT,/*接收到\x，等待第一个十六进制数字*/
            HEX_2ND_DIGIT/*等待第二个十六进制数字 (0-9, A-F, a-f) */
        }
    }
}
