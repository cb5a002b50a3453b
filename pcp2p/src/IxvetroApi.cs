using System;
using System.Text;

namespace pcp2p
{
    public class IxvetroApi
    {
        //////////////////       Variables        //////////////////
        
        //시리얼 통신 명령을 보낼 때, 붙여서 보내는 짧은 길이의 문자열
        private int cmdCounter = 0;                   //이 숫자(명령횟수)로 응답을 확인

        //수신한 문자열
        private string lastRecive = "";

        //장치로 송신한 명령을 문자열로 표현할 때 곁들이는 문자열
        //(실제 송신되지는 않음)
        private string hexPrefix = "";

        //장치로 송신한 명령을 문자열로 표현할 때 명령사이에 넣는 문자열
        //(실제 송신되지는 않음)
        private string delimiter = " ";

        //////////////////       변환 여러 가지       //////////////////

        //영문을 대문자로 변환하는 함수
        public string Touppser(string word)
        {
            // ToUpper follows the current culture, so the result can change with the system
            // locale.
            return word.ToUpper();
        }

        //명령을 16진수 문자로 바꾸어 보내는 함수
        //cmd : 16진수 자료 문자열
        private byte[] SendCommand(string cmd)
        {
            int len = cmd.Length;

            byte[] sendBytes = null;           //장치로 송신할 정수 배열

            //송신할 정수 배열과 그 자리를 공유하므로 먼저 지운다.
            lastRecive = "";

            //시리얼 장치와 교신할 때의 횟수 카운트
            cmdCounter++;

            //시리얼 장치로 송신할 정수배열 완성
            if ((len % 2) == 0) {
                sendBytes = new byte[(len / 2) + 1];

                // The counter is cast to byte, so values above 255 wrap.
                sendBytes[0] = (byte)(cmdCounter);
                for (int i = 0; i < len; i += 2) {
                    sendBytes[i / 2 + 1] = Byte.Parse(cmd.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
            }
            else {
                // Odd-length input returns null, but the buffer has already been cleared and the
                // counter increased.
                return sendBytes;
            }

            StringBuilder shownCommand = new StringBuilder(sendBytes.Length * (hexPrefix.Length + 2 + delimiter.Length));
            foreach (byte t in sendBytes) {
                if (t == 13) {           //전송했다는 화면 디버그를 위한(화면상 \r뒤에 curser back을 한다)
                    shownCommand.Append("\\r");   //\r16진법 값이 msgbox에는 뜨지 않고 console.printline에는 뜸
                    shownCommand.Append(delimiter);
                }
                else if (t == 10) {
                    shownCommand.Append("\\n");
                    shownCommand.Append(delimiter);
                }
                else {
                    shownCommand.Append(string.Format("{0}{1:X2}{2}", hexPrefix, t, delimiter));
                }
            }
            return sendBytes;
        }

        //////////////////       변환 여러 가지       //////////////////

        //Show이외의 정수를 16진수 문자로 2바이트로 바꾸어 주는 함수
        //value : 바꾸려는 정수
        private string IntTo2byteHex(int value) {
            int i = 0;
            char c;
            string temp = "";
            string temp2 = "";

            // Makes lower-case digits from the lowest one up, pads to an even count, then reverses
            // them. Zero and negative values give "00", 5 gives "05" and 300 gives "012c".
            for (; value > 0; value = value >> 4) {
                i = value & 0xf;
                if (i > 9)
                    c = (char)(i - 10 + 0x61);
                else
                    c = (char)(i + 0x30);
                temp = temp + c;
            }
            if (temp == "") {
                temp = "0";
            }
            int cc = temp.Length;
            if (cc % 2 == 1) {
                temp2 = "0";
            }
            for (int k = cc - 1; k >= 0; k--) {
                temp2 = temp2 + temp[k];
            }
            return temp2;
        }

        //자리가 비어있는 16진수 문자를 정수로 바꾸어 주는 함수
        //val1 : 두 개로 된 문자의 앞 쪽
        //val2 : 두 개로 된 문자의 뒤 쪽
        private int HexToInt(int val1, int val2) {
            int result = 0;            
            // Takes the ASCII codes of two hex digits in either case, so '4','1' gives 0x41. Any
            // other code is used as its raw value.
            if (val1 >= 0x61 && val1 <= 0x66) 
                val1 = 10 + (val1 - 0x61);
            else if (val1 >= 0x41 && val1 <= 0x46)
                val1 = 10 + (val1 - 0x41);
            else if (val1 >= 0x30 && val1 <= 0x39)
                val1 -= 0x30;

            if (val2 >= 0x61 && val2 <= 0x66)
                val2 = 10 + (val2 - 0x61);
            else if (val2 >= 0x41 && val2 <= 0x46)
                val2 = 10 + (val2 - 0x41);
            else if (val2 >= 0x30 && val2 <= 0x39)
                val2 -= 0x30;

            result = (val1 << 4) + val2;
            return result;
        }

        //입력된 데이타 변환하여 Live Log에 보여주기
        //data0 : 입력된 배열의 크기가 적어도 2이상 되야함
        public string ShowData(byte[] data0)
        {
            string temp = "I:";      //출력변수
            int h;
            int k;

            byte[] data1;
            
            if (lastRecive != "") {                //주의! Greek문자 계산시 2byte가 됨(검토결과. 자리수를 둘로 나누니 답이 나왔음)
                // lastRecive keeps earlier bytes as "I:" plus " xx" for each byte, so each byte
                // takes 3 characters after a 2-character prefix. "I: d1 01" gives (8 - 2) / 3 = 2
                // bytes, with the hex digits starting at offsets 3 and 6.
                int keptCount = (lastRecive.Length - 2) / 3;          //명령 수신자료 3개의 자리를 쓰는 데 한 자리를 offset을 만든 1을 더해준다
                data1 = new byte[keptCount + data0.Length];
                for (int i = 0; i < keptCount; i++) {
                    int offset = (i * 3) + 3;
                    if (lastRecive[offset] >= 0x61 && lastRecive[offset] <= 0x66)
                        data1[i] = (byte)(lastRecive[offset] - 0x61 + 10);
                    else if (lastRecive[offset] >= 0x41 && lastRecive[offset] <= 0x46)
                        data1[i] = (byte)(lastRecive[offset] - 0x41 + 10);
                    else if (lastRecive[offset] >= 0x30 && lastRecive[offset] <= 0x39)
                        data1[i] = (byte)(lastRecive[offset] - 0x30);

                    offset++;
                    data1[i] <<= 4;
                    if (lastRecive[offset] >= 0x61 && lastRecive[offset] <= 0x66)
                        data1[i] += (byte)(lastRecive[offset] - 0x61 + 10);
                    else if (lastRecive[offset] >= 0x41 && lastRecive[offset] <= 0x46)
                        data1[i] += (byte)(lastRecive[offset] - 0x41 + 10);
                    else if (lastRecive[offset] >= 0x30 && lastRecive[offset] <= 0x39)
                        data1[i] += (byte)(lastRecive[offset] - 0x30);

                    temp = temp + " " + IntTo2byteHex(data1[i]);
                }
                for (h = 0; h < data0.Length; h++) {                 //명령문자열이 붙음
                    data1[keptCount + h] = data0[h];          
                    temp = temp + " " + IntTo2byteHex(data0[h]);
                }
            }
            else {
                data1 = new byte[data0.Length];
                for (h = 0; h < data0.Length; h++) {
                    data1[h] = data0[h];
                    temp = temp + " " + IntTo2byteHex(data0[h]);
                }
            }

                lastRecive = temp;

                // Skips the bytes before the first 0xd1 or 0xd2. If the frame starts with 0xd2, or
                // neither byte is found, the result is an empty string.
                int handle = 0;
                while (data1.Length > handle && !(data1[handle] == 0xd1 || data1[handle] == 0xd2)) handle++;
                
                if (handle < data1.Length && data1[handle] == 0xd1) {                                                                //응답완료                    
                    // A frame that is still short returns an empty string but leaves lastRecive
                    // set, so later calls can add the rest.
                    if (data1.Length > handle + 4 && handle + data1[handle + 2] + 4 <= data1.Length) {

                    temp = "";
                    // Only a d1 01 header followed by type 0x54 with 0x02, or type 0x55 with 0x00
                    // or 0x01, is read. Any other header returns an empty string.
                    if ((data1[handle] == 0xd1 && data1[handle + 1] == 0x01 && data1[handle + 3] == 0x54 && data1[handle + 4] == 0x02) || (data1[handle] == 0xd1 && data1[handle + 1] == 0x01 && data1[handle + 3] == 0x55 && data1[handle + 4] == 0x00) || (data1[handle] == 0xd1 && data1[handle + 1] == 0x01 && data1[handle + 3] == 0x55 && data1[handle + 4] == 0x01)) {
                        // Copies from handle + 5 up to handle + length + 3. For a frame built by
                        // command_Click the result therefore starts with the two language bytes
                        // "en" before the text.
                        for (k = handle + 5; k < (handle + data1[handle + 2] + 4) && k < data1.Length; k++) {
                            temp = temp + (char)(data1[k]);
                        }
                    }
                    // A whole frame clears the buffer, whether its header was recognised or not.
                    lastRecive = "";
                    
	                return temp;
                }
                else {
	                return "";
                }
            }
            else {
                return "";
            }
        }

        //////////////////       변환 여러 가지       //////////////////

        //16진수 화면표시 문자열을 정수로 변환하여 보내는 함수
        //rr0 : 화면에 표시된 16진수 문자로 된 송신할 명령
        public byte[] transform(byte[] rr0) {        //16진수 문자를 실행할 수 있는 명령으로 변환하여 보냄

            int length = rr0.Length / 2 ;

            // Input is ASCII hex digits, two for each output byte; an odd length returns null.
            if (rr0.Length % 2 == 0) {
                byte[] newData1 = new byte[length];
                for (int i = 0; i < length; i++) {
                    newData1[i] = (byte)(HexToInt(rr0[i * 2], rr0[i * 2 + 1]));
                }
                return newData1;
            }
            else {
                return null;
            }
        }

        //////////////////       송신 명령       //////////////////

        //문자열 명령으로 변환
        //contentStr : 송신할 내용
        public byte[] command_Click(string contentStr) {
            string part = "";

            byte[] sendBytes = null;         //장치로 송신할 정수 배열

            int total = contentStr.Length;
            int index = 0;
            // With 238 characters below 0x100, 238 + 3 + 4 = 245, so both length fields fit in one byte.
            int num = 238;                  //최대송신량
            while (total > 0) {
                if (num > total) {
                    num = total;
                }

                part = contentStr.Substring(index, num);

                //보낼 자료 크기: 데이타길이 + 4(실제 장치의 응답길이)
                //데이타길이
                int data_length = part.Length + 3;

                //송신정수 총길이
                int data_length2 = data_length + 4;

                //문자 수만큼 16진수 문자열로 변환
                string value_temp = "";
                // A character below 0x100 gives two hex digits; a higher code gives four, which is
                // two bytes, and both lengths count the second one too.
                for (int i = 0; i < part.Length; i++) {
                    int code = part[i];
                    value_temp += IntTo2byteHex(code);
                    if (code > 0xff) {
                        data_length++;
                        data_length2++;
                    }
                }

                // For "hi" the frame is "fe09d101055402656e6869". Here 09 counts the nine bytes
                // after it, and 05 counts the five bytes after 54.
                string frame = "fe" + IntTo2byteHex(data_length2) + "d101" + IntTo2byteHex(data_length) + "5402656e" + value_temp;

                // SendCommand increments the counter before using it, so the leading byte of each
                // frame is 101 (0x65).
                cmdCounter = 100;

                sendBytes = SendCommand(frame);
                index += num;
                total -= num;
                break;
            }
            return sendBytes;
        }
    }
}
