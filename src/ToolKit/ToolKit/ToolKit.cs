/*
 * Provides static conversions between byte arrays and text in hex, decimal, octal and binary, plus
 * nibble extraction and a few frame helpers for the Modbus code. The byte-array-to-text methods
 * join per-byte values with single spaces and trim the end, and the matching parsers split on
 * spaces, so each pair round-trips. hexStr2Str, hexToASCII and byteToFloat share one two-digit hex
 * lookup. stringToByteArray(string) splits a four-digit CRC into two bytes, and listToBytes copies
 * a List<byte> into an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ToolKitlib
{
    /// <summary>
    /// 工具箱
    /// </summary>
    class ToolKit
    {
        /// <summary>
        /// 16进制的string转换成string
        /// </summary>
        /// <param name="hexStr">传入hex字符串</param>
        /// <returns></returns>
        public static string hexStr2Str(string hexStr)
        {
            // Expects uppercase hex digits in pairs. Each pair becomes a byte whose decimal value
            // is appended with no separator, e.g. "0012" → "0" + "18" = "018"; a trailing odd
            // digit is ignored.
            string str = "0123456789ABCDEF";
            char[] hexs = hexStr.ToCharArray();
            byte[] bytes = new byte[hexStr.Length / 2];
            int n;
            for (int i = 0; i < bytes.Length; i++)
            {
                n = str.IndexOf(hexs[2 * i]) * 16;
                n += str.IndexOf(hexs[2 * i + 1]);
                bytes[i] = (byte)(n & 0xff);
            }
            StringBuilder sb = new StringBuilder("");
            foreach (var item in bytes)
            {
                sb.Append(item);
            }
            return sb.ToString(); 
        }
        /// <summary>
        /// Uses the same pair parsing as hexStr2Str but appends each byte as a character, e.g.
        /// "4142" → "AB".
        /// </summary>
        public static StringBuilder hexToASCII(string hexStr)
        {
            string str = "0123456789ABCDEF";
            char[] hexs = hexStr.ToCharArray();
            byte[] bytes = new byte[hexStr.Length / 2];
            int n;
            for (int i = 0; i < bytes.Length; i++)
            {
                n = str.IndexOf(hexs[2 * i]) * 16;
                n += str.IndexOf(hexs[2 * i + 1]);
                bytes[i] = (byte)(n & 0xff);
            }

            StringBuilder sb = new StringBuilder("");
            foreach (var item in bytes)
            {
                sb.Append((char)item);
            }
            return sb;
        }
        #region 获取高低四位

        /// <summary>
        /// For example, 0xA7 gives 10 here and 7 from getLow4.
        /// </summary>
        public static int getHeight4(byte data)
        {
            //先获取数据的高四位
            int height4 = (data & 0xF0) >> 4;
            return height4;
        }

        public static int getLow4(byte data)
        {
            //获取数据的低四位
            int low4 = data & 0xF;
            return low4;
        }

        #endregion

        /// <summary>
        /// byte数组转换为字符串
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="encoding">编码方式</param>
        /// <returns>字符串</returns>
        public static string byteArrayToString(byte[] data, Encoding encoding)
        {
            return encoding.GetString(data);
        }
      
        /// <summary>
        /// Null gives an empty array rather than an exception. Otherwise the bytes are written one
        /// by one into a MemoryStream and copied out.
        /// </summary>
        public static byte[] listToBytes(List<byte> matrix)
        {
            if (matrix == null)
            {
                return new byte[0];
            }
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryWriter bw = new BinaryWriter(ms);
                foreach (var item in matrix)
                {
                    bw.Write(item);
                }
                return ms.ToArray();
            }
        }
        #region 类型转换
        /// <summary>
        /// string => byte[]
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] stringToByteArray(string data,int fromBase)
        {
            //判断是否为空
            if (data.Length < 2 || data.Length % 2 != 0)
                return null;
            //声明一个byte数组
            byte[] bytes = new byte[data.Length / 2];
            // Input shorter than two characters or of odd length has already returned null. Each
            // odd index closes a pair that is parsed in fromBase into byte (i-1)/2, e.g. base 16
            // "0A1F" gives {0x0A, 0x1F}.
            for (int i = 0; i < data.Length; i++)
            {
                if (i != 0&&i%2!=0)
                {
                    ushort result = (ushort)Convert.ToInt16(data[i - 1].ToString()+ data[i].ToString(), fromBase);
                    bytes[(i-1) / 2] = (byte)result;
                }
            }
            return bytes;

        }
        /// <summary>
        /// string => byte[]
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] stringToByteArray(string str)
        {
            // Parses up to four hex digits and returns them high byte first, e.g. "840A" → {0x84,
            // 0x0A}; a value over 0xFFFF throws OverflowException.
            ushort result = Convert.ToUInt16(str, 16);
            byte height = (byte)(result / 256);
            byte low = (byte)(result % 256);
            return (new byte[] { height, low });

        }

        /// <summary>
        /// byte[] => hexStr
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string byteArrayToHexString(byte[] data)
        {
            // For example, {0x01, 0xA0} → "01 A0". A one-argument call binds here rather than to
            // the overload with the optional length.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append($"{data[i]:X2} ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// A length of 0 means the whole array; otherwise only the first length bytes are written,
        /// and a length beyond the array throws.
        /// </summary>
        public static string byteArrayToHexString(byte[] data,int length=0)
        {
            int len = 0;
            if (length == 0)
                len = data.Length;
            else
                len = length;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < len; i++)
            {
                sb.Append($"{data[i]:X2} ");
            }
            return sb.ToString().Trim();
        }
        /// <summary>
        /// hexString => byte[]
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] hexStringToByteArray(string data)
        {
            // Inverse of byteArrayToHexString: the tokens between spaces, with runs of spaces
            // ignored, are each parsed as one hex byte.
            string[] hexArray = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[hexArray.Length];
            for (int i = 0; i < hexArray.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexArray[i], 16);
            }
            return bytes;
        }

        /// <summary>
        /// byte[] => decString
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string byteArrayToDecString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString() + " ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// decString => byte[]
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] decStringToByteArray(string data)
        {
            string[] hexArray = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[hexArray.Length];
            for (int i = 0; i < hexArray.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexArray[i], 10);
            }
            return bytes;
        }

        /// <summary>
        /// byte[] => otcString
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string byteArrayToOtcString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Octal digits have no padding, e.g. 8 → "10".
                sb.Append(Convert.ToString(data[i], 8) + " ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// octString => byte[]
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] otcStringToByteArray(string data)
        {
            string[] hexArray = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[hexArray.Length];
            for (int i = 0; i < hexArray.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexArray[i], 8);
            }
            return bytes;
        }

        /// <summary>
        /// binString => byte[]
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] binStringToByteArray(string data)
        {
            string[] hexArray = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[hexArray.Length];
            for (int i = 0; i < hexArray.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexArray[i], 2);
            }
            return bytes;
        }

        /// <summary>
        /// byte[] => binString
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string byteArrayToBinString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Binary digits have no zero padding, e.g. 5 → "101", which binStringToByteArray
                // reads back.
                sb.Append(Convert.ToString(data[i], 2) + " ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// 前后字节换位
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string interconvert(int j,int k,string message,Boolean exchange=true)
        {
            StringBuilder sb = new StringBuilder("");
           
            // Takes the first eight characters as four two-digit bytes and reverses their order
            // before parsing. For example, "78563412" → "12345678" → "305419896", and values at or
            // above 80000000 hex come out negative.
            string[] redundant = { message[0].ToString() + message[1].ToString(), message[2].ToString() + message[3].ToString(), message[4].ToString() + message[5].ToString(),
                               message[6].ToString() + message[7].ToString()};
            
            for (int i = redundant.Length - 1; i >= 0; i--)
            {
                sb.Append(redundant[i]);
            }
            return Convert.ToInt32(sb.ToString(), 16).ToString();
           
        }
        /// <summary>
		/// 转换byte到float
		/// </summary>
		/// <param name="message">发送的16进制数据</param>
		/// <returns>返回解析后的16进制数据</returns>
		public static float byteToFloat(string message)
        {
            byte[] bytes = new byte[4];//初始化字节长度为4的数组
            // The characters of message, read through the default encoding, are taken two at a
            // time as hex pairs, and each pair's decimal value goes into data_S followed by '-'.
            byte[] byte_pass = System.Text.Encoding.Default.GetBytes(message);

            StringBuilder temp = new StringBuilder("");
            StringBuilder data_S = new StringBuilder("");//暂存转换后的数据
            string[] result = new string[4];
            int counter = 0;
            //将i合并并进行计算
            for (int i = 0; i < byte_pass.Length; i++)
            {
                if (counter != 0 && i % 2 == 0)
                {
                    data_S.Append(Convert.ToInt32(hexStr2Str(temp.ToString())).ToString()).Append("-");
                    temp.Clear();
                    counter = 0;
                }

                temp.Append((char)byte_pass[i]);

                if (i == byte_pass.Length - 1)
                {
                    data_S.Append(Convert.ToInt32(hexStr2Str(temp.ToString())).ToString()).Append("-");
                    temp.Clear();
                }
                counter++;
            }
            result = data_S.ToString().Split(new char[] { '-' });
            // Only the first four pairs are used, in text order, and BitConverter reads them in
            // the machine's byte order, so on little-endian machines "0000803F" gives 1.0. With
            // fewer than four pairs, one of these parses meets an empty string and throws.
            byte byte11 = byte.Parse(result[0]);
            byte byte22 = byte.Parse(result[1]);
            byte byte33 = byte.Parse(result[2]);
            byte byte44 = byte.Parse(result[3]);
            bytes = new byte[] { byte11, byte22, byte33, byte44 };
            float value = BitConverter.ToSingle(bytes, 0);
            return value;
        }

        /// <summary>
		/// 数据按照报文格式转换发送
		/// </summary>
		/// <param name="vs"></param>
		/// <returns></returns>
		public static string strsTostring(string[] vs)
        {
            // Joins with no separator, e.g. {"01", "03"} → "0103".
            return string.Join("", vs);
        }



        #endregion
    }

}
