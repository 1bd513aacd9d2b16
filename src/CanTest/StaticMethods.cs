/*
 * Shared helpers for hex text and byte conversion, bit fields inside a byte, a CRC-16, table-based
 * interpolation of ADC readings, saving text to a file, and blocking delays. The delay helpers
 * call the P/Invoke functions declared at the top in the order CreateWaitableTimer,
 * SetWaitableTimer, MsgWaitForMultipleObjects and CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace CanTest
{
    public static class StaticMethods
    {
        public const int NULL = 0;
        /// <summary>
        /// The Win32 wake mask for a WM_TIMER message arriving in the thread's queue, passed to
        /// MsgWaitForMultipleObjects by the delay helpers.
        /// </summary>
        public const int QS_TIMER = 0x0010;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int CreateWaitableTimer(int lpTimerAttributes, bool bManualReset, int lpTimerName);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool SetWaitableTimer(int hTimer, ref long pDueTime,
            int lPeriod, int pfnCompletionRoutine, int lpArgToCompletionRoutine, bool fResume);
        /// <summary>
        /// Declared as returning bool, so the Win32 result 0 (the handle was signaled) becomes
        /// false and any other result becomes true.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool MsgWaitForMultipleObjects(uint nCount, ref int pHandles, bool bWaitAll, int dwMilliseconds, uint dwWakeMask);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(int hObject);

        /// <summary>
        /// hex文本转为byte[]
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] StringToHex(string input)
        {
            // Spaces, commas, CR and LF are removed first, so "12 AB,zz" becomes "12ABzz". Each
            // pair of characters is then parsed as base 16, and a pair that fails is skipped,
            // which leaves that byte 0: the result is {0x12, 0xAB, 0x00}.
            string input2 = input.Replace(" ", "");
            input2 = input2.Replace(",", "");
            input2 = input2.Replace("\r", "");
            input2 = input2.Replace("\n", "");

            if (input2 == null)
                return null;
            if (input2.Length % 2 != 0)
                input2 += " ";
            var returnBytes = new byte[input2.Length / 2];
            for (var i = 0; i < returnBytes.Length; i++)
            {
                try
                {
                    returnBytes[i] = Convert.ToByte(input2.Substring(i * 2, 2), 16);
                }
                catch
                {
                    continue;
                }
            }
            return returnBytes;
        }

        /// <summary>
        /// 文本保存到文本
        /// </summary>
        /// <param name="text"></param>
        public static void SaveText(string text)
        {
            SaveFileDialog saveDlg = new SaveFileDialog();

            saveDlg.InitialDirectory = Directory.GetCurrentDirectory() + "\\DataRecord";
            saveDlg.Filter = "文本文档|*.txt";
            // The dialog opens in a DataRecord folder under the current working directory.
            // FileMode.Create overwrites an existing file, any exception while writing only shows
            // the failure message, and cancelling does nothing.
            if (saveDlg.ShowDialog() == true && saveDlg.FileName.Length > 0)
            {
                try
                {
                    FileStream fs = File.Open(saveDlg.FileName, FileMode.Create, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fs);

                    sw.WriteLine(text);
                    sw.Flush();
                    sw.Close();
                    fs.Close();

                    MessageBox.Show("保存成功！");
                }
                catch
                {
                    MessageBox.Show("保存失败！");
                }
            }
        }

        /// <summary>
        /// byte[] 转 hex文本
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string  Hex2String(byte[] bytes)
        {
            string returnString = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte is padded to two digits and the whole string is uppercased at the end,
                // so {0x0A, 0xFF} gives "0A FF " with a trailing space.
                returnString = returnString + bytes[i].ToString("x").PadLeft(2, '0') + " ";
            }
            return returnString.ToUpper();
        }


        public static short byteToInt(byte a, byte b)
        {
            // The sum is an int cast to short, so the high byte acts as signed: a=0xFF and b=0xFE
            // give 65534, which becomes -2.
            return (short)(a * 256 + b);
        }

        public static UInt16 byteToUInt16(byte H, byte L)
        {
            return (UInt16)(H * 256 + L);

        }

        //use table
        private static float[] tempValueTab = new float[] {
            1009, 1008, 1007, 1007, 1005, 1004, 1003, 1002,		//-50到-43    index 0-7
		    1001, 1000,  998,  997,  995,  994,  992,  990,		//-42到-35
		     989,  987,  985,  983,  981,  978,  976,  974,		//-34到-27
		     971,  969,  966,  963,  960,  957,  954,  951,		//-26到-19 index24 
		     947,  944,  940,  936,  933,  929,  924,  920,		//-18到-11 
		     916,  911,  906,  902,  897,  892,  886,  881,		//-10到 -3 
		     875,  870,  864,  858,  852,  846,  839,  833,	    //-2 到5   index48
		     826,  819,  812,  805,  798,  791,  783,  776,     //6  到13
		     768,  760,  752,  745,  736,  728,  720,  712,		//14  到 21
		     703,  695,  686,  678,  669,  660,  651,  643,		//22 到29    index72
		     634,  625,  616,  607,  598,  589,  580,  572,		//30 到 37
		     563,  554,  545,  536,  527,  518,  510,  501,		//38 到45 
		     492,  484,  475,  467,  457,  450,  442,  434,		//46 到 53    index96
		     426,  418,  410,  402,  395,  387,  380,  372,		//54 到 61
		     365,  358,  351,  344,  337,  330,  323,  317,		//62 到69
		     310,  304,  298,  292,  286,  280,  274,  268,		//70 到 77     index 120
		     263,  257,  252,  246,  241,  236,  231,  226,		//78 到85
		     222,  217,  212,  208,  203,  199,  195,  191,		//86 到93
		     187,  183,  179,  175,  171,  168,  164,  161,		//94 到 101    index 144
		     157,  154,  151,  148,  145,  142,  139,  136,		//102 到 109
      	     133,  130,  127,  125,  122,  120,  117,  115,		//110 到 117
		     112,  110,  108 };	                                //118 到 120

        /// <summary>
        /// Scans the descending table for the first entry below input and returns the index before
        /// it, so the result i satisfies tab[i] &gt;= input &gt; tab[i+1]. An input above the first
        /// entry returns -1 at i=0, and an input at or below the last entry finds nothing and
        /// returns -1.
        /// </summary>
        private static int TempIndexCal(int input)
        {
            for (int i = 0; i < tempValueTab.Length; i++)
            {
                if (tempValueTab[i] < input)
                    return i - 1;
            }
            return -1;
        }

        public static float CalTemp(int adcValue)
        {
            if ((TempIndexCal(adcValue)) < 0)
                return -1;

            int index = TempIndexCal(adcValue);
            // Interpolates linearly between entries index and index+1 and returns a fractional
            // table index with no offset applied here. For adcValue 1000, index is 9 (entries 1000
            // and 998), which gives 9 + 0/(-2) = 9; adcValue 999 gives 9 + (-1)/(-2) = 9.5.
            return (float)((adcValue - tempValueTab[index]) / (tempValueTab[index + 1] - tempValueTab[index]) + index);

        }

        /// <summary>
        /// 获得byte中的数值
        /// </summary>
        /// <param name="data"></param>
        /// <param name="index">计数bit的最大值。（0，1，2，3，4，5，6，7）</param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static byte GetByte(byte data, byte index, byte count)
        {
            // Reads count bits whose highest bit is index by shifting the field down to bit 0 and
            // keeping its low count bits. For data 0xB4 (10110100), index 5 and count 3, the shift
            // is 3, which gives 10110, and 10110 mod 8 is 110, so the result is 6.
            return (byte)((data >> (index + 1 - count)) % (1 << count));
        }

        /// <summary>
        /// 将输入数据转化为byte位遮罩
        /// </summary>
        /// <param name="value"></param>
        /// <param name="data"></param>
        /// <param name="index">计数bit的最大值。（0，1，2，3，4，5，6，7）</param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static byte SetByte(int value, byte data, byte index, byte count)
        {
            int temp = data % (1 << ((index + 1) - count));
            // Shift binds looser than +, so this is ((data >> (index+1)) << count) + value,
            // shifted left by index+1-count, plus temp, the bits below the field. For 0xB4, index
            // 5, count 3 and value 2: temp is 4, (2<<3)+2 is 18, 18<<3 is 144, and adding 4 gives
            // 148 (0x94). value must fit in count bits, or the excess is added into the bits
            // above.
            return (byte)(((data >> (index + 1) << count) + value << (index + 1 - count)) + temp);
        }

        public static bool TestBit(byte data, byte index)
        {
            return (GetByte(data, index, 1) == 1);
        }

        public static byte SetBit(bool value, byte data, byte index)
        {
            return SetByte(value ? 1 : 0, data, index, 1);

        }

        /// <summary>
        /// CRC-16 over the first count bytes, with start value 0xFFFF, the reflected polynomial
        /// 0xA001 and no final XOR: the CRC-16/MODBUS parameters. A count of 0 returns 0xFFFF, and
        /// a count larger than the array throws IndexOutOfRangeException.
        /// </summary>
        public static UInt16 CRC_check(byte[] fp_CRC, int count)
        {
            UInt16 CRC_checkdata = 0xffff;
            UInt16 i;
            sbyte j;
            int cnt;
            cnt = count;
            for (i = 0; cnt > 0; i++)
            {
                CRC_checkdata ^= fp_CRC[i];
                for (j = 0; j < 8; j++)
                {
                    if ((CRC_checkdata & 1) > 0)
                    {
                        CRC_checkdata >>= 1;
                        CRC_checkdata ^= 0xa001;
                    }
                    else
                    {
                        CRC_checkdata >>= 1;
                    }
                }
                cnt--;
            }
            return CRC_checkdata;
        }

        //us延时
        public static void UsDelay(int us)
        {
            // A negative due time means a relative wait in 100-nanosecond units, so us times 10 is
            // the delay. The product is computed as int, so us must be at most 214748364 to avoid
            // overflow.
            long due = -10 * us;
            int hTimer = CreateWaitableTimer(NULL, true, NULL);
            // The loop waits again whenever a queued timer message, rather than the timer, ends
            // the wait, and it leaves only when the result is 0, meaning the timer handle was
            // signaled.
            SetWaitableTimer(hTimer, ref due, 0, NULL, NULL, false);
            while (MsgWaitForMultipleObjects(1, ref hTimer, false, -1, QS_TIMER) == true) ;
            CloseHandle(hTimer);
        }
        //ms延时
        public static void MsDelay(int ms)
        {
            // The same wait as UsDelay, using ms times 10000 in 100-nanosecond units; because the
            // product is an int, ms must be at most 214748.
            long due = -10000 * ms;
            int hTimer = CreateWaitableTimer(NULL, true, NULL);
            SetWaitableTimer(hTimer, ref due, 0, NULL, NULL, false);
            while (MsgWaitForMultipleObjects(1, ref hTimer, false, -1, QS_TIMER) == true) ;
            CloseHandle(hTimer);
        }

    }
}
