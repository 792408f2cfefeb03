/*
 * Builds raw ESC/POS-style command byte arrays for a receipt printer. Each method returns a new
 * small array for one command: init, alignment, bold, font, size, position, line feed and partial
 * cut, plus a group of preview-mode commands that share a US ESC US prefix. Text becomes bytes
 * through the platform default encoding. GetTextPrintCommand shows the order these are used in:
 * open preview mode and set its width, then reset, position, write and feed for each row, then
 * close the mode. byteMerger flattens such a sequence into one buffer, and the class keeps no
 * state beyond read-only constants.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Talsanix.MobileApi.Print
{
    /// <summary>
    ///  源于 ESC/POS
    /// </summary>
    public static class EscPrintHelper
    {
         
        /// <summary>
        /// 一个字母的宽度
        /// </summary>
        public static readonly double FontAWidth = Math.Round(245.0/120, 1);

        /// <summary>
        /// 一个汉字的宽度
        /// </summary>
        public static readonly double FontBWidth = Math.Round(1.0, 1);
        /// <summary>
        /// ESC 字符27 给打印机发送命令用的 等同于Java的(char) 27
        /// </summary>
        public static readonly byte Esc = 27;
        /// <summary>
        /// FS
        /// </summary>
        public static readonly byte FS = 28;
        /// <summary>
        /// group_separator 0X1D
        /// </summary>
        public static readonly byte GS = 29;
        /// <summary>
        /// DLE
        /// </summary>
        public static readonly byte DLE = 16;
        /// <summary>
        /// EOT
        /// </summary>
        public static readonly byte EOT = 4;
        /// <summary>
        /// ENQ
        /// </summary>
        public static readonly byte ENQ = 5;
        /// <summary>
        /// 空格
        /// </summary>
        public static readonly byte SP = 32;
        /// <summary>
        /// 横向跳格
        /// </summary>
        public static readonly byte HT = 9;
        /// <summary>
        /// 打印并换行（水平定位）
        /// </summary>
        public static readonly byte LF = 10;
        /// <summary>
        /// 归位键
        /// </summary>
        public static readonly byte CR = 13;
        /// <summary>
        /// 走纸控制（打印并回到标准模式（在页模式下））
        /// </summary>
        public static readonly byte FF = 12;
        /// <summary>
        /// CAN
        /// </summary>
        public static readonly byte CAN = 24;

        public static readonly string Separator = "-------------------------";

      
        /// <summary>
        /// 初始化打印机
        /// </summary>
        public static byte[] InitPrinter()
        {
            // ESC @ clears modes set earlier, such as size, bold and alignment, so callers emit it
            // at the start of a row to begin from defaults.
            byte[] _init ={Esc,0x40};
            return _init;
        }

        /// <summary>
        /// US ESC US 0x00 0x01 0x01 0x80 0x00 指令
        ///功能：标记预览模式开始命令
        /// </summary>
        public static byte[] OpenOrCloseLableModelInReceip(bool open)
        {
            byte[] _open = new byte[8];
            _open[0] = 0x1f;
            _open[1] = 0x1b;
            _open[2] = 0x1f;
            _open[3] = 0x00;
            _open[4] = 0x01;
            _open[5] = 0x01;
            _open[6] = 0x80;
            // Only this last byte differs between opening and closing; the first seven bytes are
            // the prefix also used by EndOfLable and SetTheLableWidth.
            if (open)
                _open[7] = 0x01;
            else
                _open[7] = 0x00;
            return _open;
        }

        /// <summary>
        ///  US ESC US 0x00 0x01 0x01 0x81 指令
        ///功能：标记预览模式结束命令
        /// </summary>
        public static byte[] EndOfLable()
        {
            // Uses the same seven-byte prefix as the open command but has no flag byte, so it is
            // one byte shorter.
            byte[] _end = new byte[7];
            _end[0] = 0x1f;
            _end[1] = 0x1b;
            _end[2] = 0x1f;
            _end[3] = 0x00;
            _end[4] = 0x01;
            _end[5] = 0x01;
            _end[6] = 0x81;
             return _end;
        }

        /// <summary>
        ///US ESC US 0x00 0x01 0x01 0x83 <n>
        ///功能：预览模式中指定预览区的宽度
        /// </summary>
        public static byte[] SetTheLableWidth(int width)
        {
            byte[] _width = new byte[8];
            _width[0] = 0x1f;
            _width[1] = 0x1b;
            _width[2] = 0x1f;
            _width[3] = 0x00;
            _width[4] = 0x01;
            _width[5] = 0x01;
            _width[6] = 0x83;
            // The cast keeps only the low 8 bits, so widths above 255 wrap; for example, 300
            // becomes 44. GetTextPrintCommand passes 40.
            _width[7] = (byte)width;
            return _width;
        }

        
        /// <summary>
        ///设置绝对打印位置
        ///功能：将当前位置设定到距离行首（128×m +n）×（横向或纵向移动单位）处。
        /// </summary>
        public static byte[] SetAbsolutePrintPosition(int m,int n)
        {
            // Both arguments are cast to byte, so each must be 0 to 255 to pass through unchanged;
            // with m=250 and n=0 the command is 1B 24 FA 00.
            byte[] abs = { Esc, 0x24 ,(byte)m,(byte)n};
            return abs;
        }


        /// <summary>
        ///字符放大功能
        ///功能：设定字符放大命令
        /// </summary>
        public static byte[] SelectCharacterSize(int n)
        {
            // In GS ! the high nibble selects width magnification and the low nibble height, so
            // 0x11 doubles both and 0x00 is normal size.
            byte[] abs = { GS, 0x21,(byte)n };
            return abs;
        }


        /// <summary>
        /// 转化字符串为打印数据流  -默认用的系统默认编码
        /// </summary>
        public static byte[] AddValueStr(string value)
        {
            byte[] _iac = null;
            // Null or empty text gives null rather than an empty array, and byteMerger cannot take
            // a null entry.
            if (!string.IsNullOrEmpty(value))
            {
                // Encoding.Default depends on the runtime, so the bytes produced for Chinese text
                // must match the code page the printer expects.
                _iac = Encoding.Default.GetBytes(value);
         
            }
            return _iac;
        }

        /// <summary>
        /// 打印走纸（换行）
        /// </summary>
        public static byte[] PrintAndFeedLine(int lineNum = 1)
        {
            // Each LF prints the buffered line and advances one line; a lineNum of 0 gives an
            // empty array and a negative count throws OverflowException.
            byte[] _lines = new byte[lineNum];
            for (int i = 0; i < lineNum; i++)
            {
                _lines[i] = LF;
            }
            return _lines;
        }

        /// <summary>
        /// 打印机 进入 bold模式
        /// </summary>
        public static byte[] BoldOn()
		{
			  byte[] _boldmode = { Esc, 0X45 ,0X01};
			  return _boldmode;
		}


		/// <summary>
        /// 取消加粗模式
		/// </summary>
		public static byte[] BoldOff()
		{
			 byte[] _boldmode = {Esc, 0X45 ,0X00};
			  return _boldmode;
		}

		/// <summary>
        /// 居左
		/// </summary>
		public static byte[] AlignLeft()
		{
			byte[] _boldmode = {Esc, 0X61 ,0X00};
			return _boldmode;
		}


		/// <summary>
        /// 设置打印格式为水平右对齐
		/// </summary>
		public static byte[] AlignRight()
		{
			byte[] _boldmode = {Esc, 0X61 ,0X02};
			return _boldmode;
		}


		/// <summary>
        /// 设置打印格式为水平居中对齐
		/// </summary>
		public static byte[] AlignCenter()
		{
			byte[] _boldmode = {Esc, 0X61,0X01 };
			return _boldmode;
		}


		/// <summary>
        /// 设置横向跳格位置
		/// </summary>
		public static byte[] SetHorizontalPosition(byte col)
		{
			// ESC D takes a list of tab-stop columns ended by NUL, so this sets a single stop at
			// col.
			byte[] _boldmode = {Esc, 0X44,col,0X00};
			return _boldmode;
		}



        /// <summary>
        /// 设置加粗模式
        /// </summary>
        /// <param name="boldMode">0:非粗体|1:粗体</param>
        public static byte[] SetBold(int boldMode)
        {
            byte[] _order = null;

            // Values other than 0 or 1 match no case and return null, whereas SetFontMode falls
            // back to font A.
            switch (boldMode)
            {
                case 0:
                    _order = BoldOff();
                    break;

                case 1:
                    _order = BoldOn();
                    break;
            }
            return _order;
        }

        /// <summary>
        /// 设置打印模式 字体A B
        /// </summary>
        /// <param name="fontMode">0:字体A|1:字体B</param>
        public static byte[] SetFontMode(int fontMode)
        {
            // Starts as font A, so any value other than 1 leaves the last byte at 0x00.
            byte[] _order = { Esc, 0x4D, 0x00 }; ;
            switch (fontMode)
            {
                case 0:
                    _order[2] = 0x00;
                    break;

                case 1:
                    _order[2] = 0x01;
                    break;
            }
            return _order;
        }


        /// <summary>
        /// 设置字体放大模式
        /// </summary>
        /// <param name="fontSizeMode">数值越大字体越大 0-1-2</param>
        public static byte[] SetFontSizeMode(int fontSizeMode)
        {
            byte[] _order = { Esc, 0x21, 0x00 };
            // ESC ! replaces the whole mode byte, so each call also clears any other mode bits; 1
            // sets 0x10, 2 sets 0x20, and any other value sends 0x00.
            switch (fontSizeMode)
            {
                case 0:
                    _order[2] = 0x00;
                    break;

                case 1:
                    _order[2] = 0x10;
                    break;

                case 2:
                    _order[2] = 0x20;
                    break;
            }
            return _order;
        }


        /// <summary>
        /// 设置打印格式
        /// </summary>
        /// <param name="alignMode">0:居左[默认]|1:居中|2:居右</param>
        public static byte[] SetAlign(int alignMode)
        {
            byte[] _order = null;
            // Only 0, 1 and 2 map to a command; any other value returns null.
            switch (alignMode)
            {
                case 0:
                    _order = AlignLeft();
                    break;

                case 1:
                    _order = AlignCenter();
                    break;

                case 2:
                    _order = AlignRight();
                    break;
            }
            return _order;
        }



        /// <summary>
        /// * 切纸
        /// GS V
        ///功能：执行切刀动作。实施带有切刀半切动作
        /// </summary>
        public static byte[] feedPaperCutPartial()
        {
            // With 0x42, GS V feeds by the final byte times the vertical motion unit and then
            // makes a partial cut, so 0 adds no extra feed.
            byte[] _order =  {GS,0x56,0x42,0x00};
            return _order;
        }




        public static List<byte[]> GetTextPrintCommand()
        { 
            // The list holds one array per command in send order, and the caller merges it before
            // sending.
            List<byte[]> cmd=new List<byte[]>();

            // Preview mode is opened and its width set before the first InitPrinter, and it is
            // closed only after the last row.
            cmd.Add(OpenOrCloseLableModelInReceip(true));

            cmd.Add(SetTheLableWidth(40));
            // Each row begins with InitPrinter so that settings from the previous row, such as the
            // enlarged header size, are reset.
            cmd.Add(InitPrinter());//////////////////打印 商品 价钱
            cmd.Add(SetAbsolutePrintPosition(50, 0));
            // The header words print at double width and height, and the InitPrinter at the next
            // row returns the items to normal size.
            cmd.Add(SelectCharacterSize(0x11));
            cmd.Add(AddValueStr("商品"));
            cmd.Add(SetAbsolutePrintPosition(250, 0));
            cmd.Add(AddValueStr("价格")); 
            cmd.Add(PrintAndFeedLine(1)); 
            // Two feeds end the header line and leave one blank line before the items.
            cmd.Add(PrintAndFeedLine(1));
            // 打印多个产品
            cmd.Add(InitPrinter());
            // Item rows place their columns at 30 and 220 rather than the header's 50 and 250.
            cmd.Add(SetAbsolutePrintPosition(30, 0));
            cmd.Add(AddValueStr("黄焖鸡"));
            cmd.Add(SetAbsolutePrintPosition(220, 0));
            cmd.Add(AddValueStr("5元"));
            cmd.Add(PrintAndFeedLine(1));

            cmd.Add(InitPrinter());
            cmd.Add(SetAbsolutePrintPosition(30, 0));
            cmd.Add(AddValueStr("黄焖鸡呀"));
            cmd.Add(SetAbsolutePrintPosition(220, 0));
            cmd.Add(AddValueStr("6元"));
            cmd.Add(PrintAndFeedLine(1)); 


            // Closes the preview block; the list is returned unmerged, so it can be passed to
            // byteMerger as an array.
            cmd.Add(EndOfLable());
            return cmd;

        }

        public static byte[] byteMerger(byte[][] byteList)
        {
            // The first pass sums the lengths so the result is allocated once; for example, {1B
            // 40} and {0A} give length 3 and the result 1B 40 0A.
            int length = 0;
            for (int i = 0; i < byteList.Length; i++)
            {
                // A null entry, such as AddValueStr returns for empty text, throws
                // NullReferenceException here, and so does a null byteList.
                length += byteList[i].Length;
            } 
            byte[] allByte = new byte[length];
            int countLength = 0; 
            // The second pass copies the arrays in order, and countLength carries the write index
            // across them.
            for (int i = 0; i < byteList.Length; i++)
            {
                byte[] b = byteList[i]; 
                for (int j = 0; j < byteList[i].Length; j++)
                {
                    allByte[countLength] = b[j];
                    countLength++;
                }
            } 
            return allByte;
        }

     
    }
}
