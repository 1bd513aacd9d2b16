/*
 * Provides the shared plumbing for the CAN update protocols: CAN IDs, timeouts, the Data image, a
 * busy-wait delay, a table-free CRC32, 0xFF padding, and reply matchers that poll
 * MainWindow.canHelper.CanMsgFrameRxBuffer. The WaitForRes overloads all funnel into the
 * five-argument form, which matches the head frame against an ID, a frame type and a data prefix.
 * WaitForMultiRes does the same against several templates at once. Subclasses override
 * UpdateProcess(UpdateState), and the parameterless UpdateProcess starts it at handshake.
 */
using PCAN_TSMaster;
using System;
using System.Diagnostics;
using System.IO.Ports;

namespace CanTest.UpdateProtocol
{
    public class CanUpdateBase
    {
        public CanUpdateBase()
        {
            // Only the erase timeout has a default. msTimeOutCount stays 0 unless set, and a wait
            // of 0 ms returns false without reading the buffer.
            msEraseTimeOutCount = 8000;
        }

        public uint CanRxID { get; set; }
        public uint CanTxID { get; set; }
        public bool IsCanRxExtend { get; set; }
        public bool IsCanTxExtend { get; set; }
        public int msTimeOutCount { get; set; }
        public int msEraseTimeOutCount { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Spins on a Stopwatch without sleeping, so it holds the calling thread and a CPU core for
        /// the full ms.
        /// </summary>
        public void WaitForMs(int ms)
        {
            Stopwatch timer = Stopwatch.StartNew();
            do { }
            while (timer.ElapsedMilliseconds < ms);
            timer.Reset();
            timer.Stop();
        }

        //以特定Polynomial(由于是位反转的,多项式0x04C11DB7位反转后是0xEDB88320)(位反转/镜像是为了加速运算)
        //可能遇到不同的高度重复数据可能crc32相同的问题,降低crc32碰撞概率可建立哈希索引等方法
        public uint GetCRC32Value(byte[] buf, uint index, uint size, uint crc)
        {
            uint len;
            uint tableIndex;
            for (len = size; len != 0; len--) //len==0 exec break
            {
                // This is a reflected, byte-at-a-time CRC32. The low byte of crc XOR the next
                // input byte selects the table entry, which CRC32_Init computes on demand, and
                // that entry is XORed with crc shifted right by 8. The seed is used as given and
                // the result is not inverted; size 0 returns crc unchanged.
                tableIndex = crc & 0xFF;
                tableIndex = buf[index++] ^ tableIndex;
                crc = (CRC32_Init(tableIndex) ^ (crc >> 8));
            }
            return crc;
        }

        /// <summary>
        /// Computes, by eight shift steps, the reflected CRC32 table entry for one byte value.
        /// </summary>
        public UInt32 CRC32_Init(uint num)
        {
            uint polynomial_num = 0xEDB88320;
            uint i;

            uint result = num;
            for (i = 0; i < 8; i++)
            {
                // (result & 1) - 1 is 0 when the low bit is 1 and 0xFFFFFFFF when it is 0, so the
                // mask applies the polynomial only for a set low bit. For example, num = 1 becomes
                // 0xEDB88320 after the first step.
                result = (result >> 1) ^ (polynomial_num & ~((result & 0x01) - 1));
            }
            return result;
        }

        //当数据不够长度时填充数据为0xFF
        public byte[] PadDataToFixedLength(byte[] data, int length)
        {
            byte[] result;
            if (data.Length > 0 && length > 1)
            {
                // Rounds the length up to the next multiple. For example, 100 bytes with length 64
                // gives (100 + 63) / 64 * 64 = 128, and bytes 100..127 become 0xFF. Empty data, or
                // a length of 1 or less, returns an empty array.
                result = new byte[((data.Length + length -1) / length) * length];
                for (int i = 0; i < result.Length; i++)
                {
                    if (i < data.Length)
                    {
                        result[i] = data[i];
                    }
                    else
                    {
                        result[i] = 0xFF;
                    }
                }
            }
            else
            {
                result = new byte[0];
            }
            return result;
        }


        /// <summary>
        /// The head frame must have the given ID and frame type and a DLC at least as long as data.
        /// Its DLC bytes are copied to resData, and its first data.Length bytes must equal data.
        /// Frames with another ID or type, or a shorter DLC, are popped and skipped. A frame that
        /// passes those checks but differs in content returns false at once and stays in the
        /// buffer. On success the buffer is cleared. For example, with the FF 00 prefix, a DLC-8
        /// frame on the RX ID starting FF 00 returns true with all 8 bytes in resData.
        /// </summary>
        public virtual bool WaitForRes(uint canId, bool isExtend, byte[] data, int msCount, ref byte[] resData) //等待带返回数据验证的接收函数[CAN发送]
        {

            bool result = false;  //声明一个表示返回值的变量
            resData = null;      //将引用外部的resData值清0
            int index = 0;
            Stopwatch timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < msCount)
            {
                if (MainWindow.canHelper.CanMsgFrameRxBuffer.IsEmpty == false)
                {
                    if (MainWindow.canHelper.CanMsgFrameRxBuffer[0].id == canId
                        && MainWindow.canHelper.CanMsgFrameRxBuffer[0].IsExtend == isExtend
                        && MainWindow.canHelper.CanMsgFrameRxBuffer[0].dlc >= (uint)data.Length)  //ID和FrameType和数据长度判断
                    {
                        resData = new byte[MainWindow.canHelper.CanMsgFrameRxBuffer[0].dlc];
                        for (int i = 0; i < MainWindow.canHelper.CanMsgFrameRxBuffer[0].dlc; i++)
                        {
                            resData[i] = MainWindow.canHelper.CanMsgFrameRxBuffer[0].data[i];
                        }
                        do
                        {
                            if (MainWindow.canHelper.CanMsgFrameRxBuffer[0].data[index] == data[index])
                            {
                                index++;  //数据排序验证进行了+1
                            }
                            else
                            {
                                resData = null;
                                return result;
                            }
                        } while (index < data.Length);
                    }
                    else
                    {
                        index = 0;  //索引清0
                    }
                    MainWindow.canHelper.CanMsgFrameRxBuffer.PopFront();
                    if (index == data.Length)
                    {
                        timer.Reset();
                        timer.Stop();
                        MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                        result = true;
                        return result;
                    }
                }
            }
            timer.Reset();
            timer.Stop();
            return result;
        }

        public virtual bool WaitForRes(uint canId, bool isExtend, byte[] data, int msCount)
        {
            byte[] resData = null;
            return WaitForRes(canId, isExtend, data, msCount, ref resData);
        }

        public virtual bool WaitForRes(CanUpdateCMD cmd, int msCount)
        {
            return WaitForRes(cmd.CanId, cmd.IsExtend, cmd.Data, msCount);
        }

        public virtual bool WaitForRes(CanUpdateCMD cmd, int msCount, ref byte[] resData)
        {
            return WaitForRes(cmd.CanId, cmd.IsExtend, cmd.Data, msCount, ref resData);
        }
               
        /// <summary>
        /// Tries the head frame against each template in array order and returns the index of the
        /// first whose ID, frame type, DLC and data prefix all match, with a copy of the frame in
        /// resData. A frame that no template fits is popped. When msCount elapses it returns -1,
        /// and resData is then null.
        /// </summary>
        public virtual int WaitForMultiRes(ref CanUpdateCMD[] canUpdateCMDs, int msCount, ref byte[] resData)
        {
            int result = -1;
            resData = null;
            int index = 0;
            Stopwatch timer = Stopwatch.StartNew();

            while (timer.ElapsedMilliseconds < msCount)
            {
                if (MainWindow.canHelper.CanMsgFrameRxBuffer.IsEmpty == false)
                {
                    for(int i = 0; i < canUpdateCMDs.Length; i++)
                    {

                        if (MainWindow.canHelper.CanMsgFrameRxBuffer[0].id == canUpdateCMDs[i].CanId
                            && MainWindow.canHelper.CanMsgFrameRxBuffer[0].IsExtend == canUpdateCMDs[i].IsExtend
                            && MainWindow.canHelper.CanMsgFrameRxBuffer[0].dlc >= (uint)canUpdateCMDs[i].Data.Length)
                        {
                            resData = new byte[MainWindow.canHelper.CanMsgFrameRxBuffer[0].dlc];
                            for (int j = 0; j < MainWindow.canHelper.CanMsgFrameRxBuffer[0].dlc; j++)
                            {
                                resData[j] = MainWindow.canHelper.CanMsgFrameRxBuffer[0].data[j];
                            }
                            do
                            {
                                if (MainWindow.canHelper.CanMsgFrameRxBuffer[0].data[index] == canUpdateCMDs[i].Data[index])
                                {
                                    index++;
                                }
                                else
                                {
                                    // Resetting index here lets the next template start its
                                    // comparison from byte 0.
                                    index = 0;
                                    resData = null;
                                    break;
                                }
                            } while (index < canUpdateCMDs[i].Data.Length);
                            if (index == canUpdateCMDs[i].Data.Length)
                            {
                                timer.Stop();
                                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                                result = i;
                                return result;
                            }
                        }
                        else
                        {
                            index = 0;
                        }
                    }
                    MainWindow.canHelper.CanMsgFrameRxBuffer.PopFront();
                }
            }

            return result;
        }

        /// <summary>
        /// Does nothing in the base class; the parameterless overload below enters it at handshake.
        /// </summary>
        public virtual void UpdateProcess(UpdateState updateS)
        {

        }

        public virtual void UpdateProcess()
        {
            UpdateProcess(UpdateState.handshake);
        }
    }
}
