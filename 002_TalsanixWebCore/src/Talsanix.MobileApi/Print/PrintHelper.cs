/*
 * Builds printer command text as space-separated two-digit hex bytes, appended to a StringBuilder
 * supplied by the caller. Each command writes a fixed three-byte prefix, and most end with CRLF.
 * The two GetPrintCommandStr overloads do all the encoding: a string becomes its bytes in the
 * default encoding, and an integer becomes either a little-endian byte pair or a single byte.
 * Every other method writes its prefix and passes its arguments through these encoders. Each
 * method returns the same builder, so the order of calls is the order of commands in the output.
 * The class keeps no state.
 */
using System;
using System.Linq;
using System.Text;

namespace Talsanix.MobileApi.Print
{
    /// <summary>
    /// 打印指令类
    /// </summary>
    public static class PrintHelper
    {
        #region 快速设置、获取打印指令
        /// <summary>
        /// 将字符串转换为十六进制打印指令
        /// </summary>
        public static StringBuilder GetPrintCommandStr(StringBuilder stringBuilder,string value)
        {
            // The bytes come from the platform default encoding, so non-ASCII text can produce
            // different bytes on different runtimes. A null value throws. For example, "AB"
            // appends "41 42 ".
            byte[] bytes = System.Text.Encoding.Default.GetBytes(value);
            for (int i = 0; i < bytes.Length; i++)
            {
                // Every byte is followed by a space, so the appended text always ends in a
                // trailing space.
                stringBuilder.Append(string.Format("{0} ", bytes[i].ToString("X2")));
            }
            return stringBuilder;
        }
        /// <summary>
        /// 将数值转换为十六进制打印指令
        /// </summary>
        public static StringBuilder GetPrintCommandStr(StringBuilder stringBuilder, int value, bool isDoubleParameter = true)
        {
            if (isDoubleParameter)
            {
                // Padding to four digits puts the low byte first. For example, 300 becomes "12C",
                // then "012C", and appends "2C 01 ". Only values from 0 to 65535 give exactly two
                // bytes, because any extra digits end up in the high part.
                string sValue = value.ToString("X").PadLeft(4, '0');
                String low = sValue.Substring(sValue.Length - 2, 2);
                String high = sValue.Substring(0, sValue.Length - 2);

                stringBuilder.Append(string.Format("{0} ", low));//低字节
                stringBuilder.Append(string.Format("{0} ", high));//高字节
            }
            else
            {
                // Single-byte form. For example, 5 appends "05 ". Only values from 0 to 255 fit in
                // two digits.
                string sValue = value.ToString("X").PadLeft(2, '0');
                stringBuilder.Append(string.Format("{0} ", sValue));//单字节
            }
            return stringBuilder;
        }


        /// <summary>
        /// 获取打印页起始命令
        /// </summary>
        public static StringBuilder GetPrintPageStartCommandStr(StringBuilder stringBuilder)
        {
            //设置起始位置 0
            stringBuilder.Append("1A 5B 00");
            stringBuilder.Append("\r\n");
            return stringBuilder;
        }
        /// <summary>
        /// 设置打印页上下变量
        /// </summary>
        public static StringBuilder GetPrintPageStartCommandStr(StringBuilder stringBuilder, int x, int y, int width, int height, int rotate)
        {
            //指定起始位置为坐标
            stringBuilder.Append("1A 5B 01 ");

            // The parameter layout is shared with GetPrintPageStartParameterStr, so it is defined
            // in one place.
            GetPrintPageStartParameterStr(stringBuilder, x, y, width, height, rotate);

            stringBuilder.Append("\r\n");
            return stringBuilder;
        }
        /// <summary>
        /// 获取设置打印页关键属性参数
        /// </summary>
        public static StringBuilder GetPrintPageStartParameterStr(StringBuilder stringBuilder, int x, int y, int width, int height, int rotate)
        {
            //付打印页左上角位置和打印页 x y 坐标 宽度 长度
            PrintHelper.GetPrintCommandStr(stringBuilder, x);
            PrintHelper.GetPrintCommandStr(stringBuilder, y);
            PrintHelper.GetPrintCommandStr(stringBuilder, width);
            PrintHelper.GetPrintCommandStr(stringBuilder, height);
            // Rotate is written as one byte, unlike the four two-byte fields before it. The
            // parameter block is therefore 9 bytes long.
            PrintHelper.GetPrintCommandStr(stringBuilder, rotate, false);
            return stringBuilder;
        }

        /// <summary>
        /// 设置取消打印页命令结束点命令
        /// </summary>
        public static StringBuilder GetPrintPageEndCommandStr(StringBuilder stringBuilder)
        {
            stringBuilder.Append("1A 5D 00");
            stringBuilder.Append("\r\n");
            return stringBuilder;
        }

        /// <summary>
        /// 获取打印页 打印命令 至缓存区的命令
        /// </summary>
        public static StringBuilder GetPrintPagePrintCommandStr(StringBuilder stringBuilder)
        {
            stringBuilder.Append("1A 4F 00");
            stringBuilder.Append("\r\n");
            return stringBuilder;
        }

        /// <summary>
        /// 获取打印页 打印命令 至缓存区的命令
        /// </summary>
        public static StringBuilder GetPrintPagePrintCommandStr(StringBuilder stringBuilder, int printNum)
        {
            stringBuilder.Append("1A 4F 01 ");
            // The count is converted to decimal text and sent as character bytes, not as a binary
            // number. For example, 3 appends "33 " and 12 appends "31 32 ".
            PrintHelper.GetPrintCommandStr(stringBuilder, printNum + "");
            stringBuilder.Append("\r\n");
            return stringBuilder;

        }
        /// <summary>
        /// 获取打印页跳转命令（基础类型）
        /// </summary>
        public static StringBuilder GetPrintPageSkipCommandStr(StringBuilder stringBuilder)
        {
            stringBuilder.Append("1A 0C 00");
            stringBuilder.Append("\r\n");
            return stringBuilder;
        }

        /// <summary>
        /// 获取打印页跳转命令（基础类型）
        /// </summary>
        public static StringBuilder GetPrintPageSkipCommandStr(StringBuilder stringBuilder, int stopPosition, int offset)
        {
            // One byte for the stop position follows, then a two-byte little-endian offset.
            stringBuilder.Append("1A 0C 01 ");
            //单字节 类型 停止纸张位置（可用值1 和 2；1位停在标记位置之后，2位定位打印机指定的下一个标签上；）
            PrintHelper.GetPrintCommandStr(stringBuilder, stopPosition, false);
            //纸张偏移值
            PrintHelper.GetPrintCommandStr(stringBuilder, offset);
            stringBuilder.Append("\r\n");
            return stringBuilder;
        }

        public static StringBuilder GetPrintPageStringCommandStr(StringBuilder stringBuilder, string value, int x, int y)
        {
            // Here the CRLF comes right after the prefix. The coordinates, the text and the "\0"
            // terminator byte "00 " follow with no closing CRLF.
            stringBuilder.Append("1A 54 00");
            stringBuilder.Append("\r\n");


            //x 轴 0
            PrintHelper.GetPrintCommandStr(stringBuilder, x);
            //y 轴 0
            PrintHelper.GetPrintCommandStr(stringBuilder, y);
            //转化字符串 24H
            PrintHelper.GetPrintCommandStr(stringBuilder, value);
            //结束符号 
            PrintHelper.GetPrintCommandStr(stringBuilder, "\0");
            return stringBuilder;
        }
        public static StringBuilder GetPrintPageStringCommandStr(StringBuilder stringBuilder, string value, int x, int y, int fontHeight, int fontType)
        {
            // Same layout as the shorter overload, but the font height and font type are each
            // added as two-byte values before the text. A CRLF closes the command.
            stringBuilder.Append("1A 54 01");
            stringBuilder.Append("\r\n");

            //x 轴 0
            PrintHelper.GetPrintCommandStr(stringBuilder, x);
            //y 轴 0
            PrintHelper.GetPrintCommandStr(stringBuilder, y);
            //字体高度
            PrintHelper.GetPrintCommandStr(stringBuilder, fontHeight);
            //字体类型
            PrintHelper.GetPrintCommandStr(stringBuilder, fontType);
            //转化字符串 24H
            PrintHelper.GetPrintCommandStr(stringBuilder, value);
            //结束符号 
            PrintHelper.GetPrintCommandStr(stringBuilder, "\0");

            stringBuilder.Append("\r\n");
            return stringBuilder;
        }

        public enum CommandType
        {
            /// <summary>
            /// Holds the raw byte values 0x01 and 0x02.
            /// </summary>
            A = 0x01,
            B = 0x02
        }
        #endregion

    }
}
