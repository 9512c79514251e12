/*
 * Computes the Modbus RTU CRC-16 of a hex text string. CRCForModbus strips separators and any 0x
 * prefixes, strToHexByte turns the remaining digits into bytes, and the checksum is run over those
 * bytes. The result comes back as four uppercase hex digits, low byte first, ready to append to a
 * frame.
 */
using System;

namespace CRClib
{
    class CRC
    {
        /// <summary>
        /// CRC_Modbus
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string CRCForModbus(string data)
        {
            //去除左右两侧空格
            string StrTemp = data.Trim();

            // Spaces are removed first, so the commas and full-width commas turned into spaces
            // below are dropped again in strToHexByte and only act as separators.
            string strTemp1 = StrTemp.Replace(" ", "");
            //将半角','替换为空格
            string strTemp2 = strTemp1.Replace(',', ' ');
            //将全角'，'替换为空格
            string strTemp3 = strTemp2.Replace('，', ' ');
            //将可能存在的"0x"去除掉
            string strTemp4 = strTemp3.Replace("0x", "");
            data = strTemp4.Replace("0X", "");


            byte[] buffer = strToHexByte(data);
            //CRC寄存器全为1
            int CRC_Reg = 0xFFFF;

            int bufferLength = buffer.Length;
            for (int i = 0; i < bufferLength; i++)
            {
                //把第一个8位二进制数据与 CRC 寄存器的低8位相异或，把结果放于 CRC 寄存器
                CRC_Reg ^= buffer[i];
                for (byte j = 0; j < 8; j++)
                {
                    //把 CRC 寄存器的内容右移一位
                    int nSetleft = CRC_Reg & 1;
                    CRC_Reg = CRC_Reg >> 1;
                    CRC_Reg = CRC_Reg & 32767;
                    //如果最低位为1：CRC 寄存器与多项式A001进行异或
                    if (nSetleft == 1)
                    {
                        CRC_Reg = CRC_Reg ^ 0xA001;
                    }
                    CRC_Reg &= 0xFFFF;
                }
            }
            // 高低位转换
            CRC_Reg = (CRC_Reg & 0xFF) << 8 | CRC_Reg >> 8;
            string result = CRC_Reg.ToString("X4");
            return result;
        }
        //字符串转16进制字节数组
        public static byte[] strToHexByte(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            // An odd digit count gets a 0 inserted before the last digit, so "ABC" becomes "AB0C"
            // and yields 0xAB, 0x0C. A non-hex digit makes Convert.ToByte throw.
            if ((hexString.Length % 2) != 0)
                hexString = hexString.Insert(hexString.Length - 1, "0");
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
    }
}
