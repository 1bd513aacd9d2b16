/*
 * Runs a firmware update over a serial port as a state machine of handshake, eraseFlash,
 * transData, finish and end. It writes fixed byte commands through MainWindow.spHelper.sPort and
 * matches the expected reply sequences in MainWindow.spHelper.DataBuffer. Unlike the CAN classes,
 * it does not derive from CanUpdateBase, and it takes Data as a list of prebuilt records that are
 * written unchanged. Each stage clears the receive buffer before writing, so only bytes that
 * arrive afterwards can match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CanTest.UpdateProtocol
{
    public class SerialPortA1
    {
        private UpdateStateSerialA1 updateState;

        public SerialPortA1()
        {
            // The 1000 ms default applies to each record reply and to finish; handshake and erase
            // use their own fixed 200 ms and 5000 ms waits.
            msTimeOutCount = 1000;
        }

        public UpdateStateSerialA1 UpdateState { get => updateState; }


        public int msTimeOutCount { get; set; } 
        public List<byte[]> Data { get; set; }

        /// <summary>
        /// This matches a byte sequence anywhere in the incoming serial stream. A mismatched byte
        /// restarts the match, as its first byte where it equals the sequence's first byte.
        /// </summary>
        private bool WaitForRes(byte[] res, int msCount) //Serial(Serial结果验证专用)
        {
            // The timeout covers the whole wait, not each byte. Every examined byte is popped,
            // including bytes that fall outside the match.
            bool result = false;

            int dataLen = res.Length;
            int index = 0;
            Stopwatch timer = Stopwatch.StartNew();

            while (timer.ElapsedMilliseconds < msCount)
            {
                if (MainWindow.spHelper.DataBuffer.IsEmpty == false)
                {
                    if (MainWindow.spHelper.DataBuffer[0] == res[index])
                    {
                        index++;  //数据排序验证
                    }
                    else
                    {
                        // For example, with the sequence A5 01 00 08 A1 B1 and the incoming bytes
                        // A5 01 A5 01 00 08 A1 B1, the second A5 breaks the match at index 2 and
                        // restarts it at 1, so the sequence still completes.
                        index = MainWindow.spHelper.DataBuffer[0] == res[0] ? 1 : 0;
                    }
                    MainWindow.spHelper.DataBuffer.PopFront();
                    if (index == dataLen)
                    {
                        timer.Stop();
                        result = true;
                        return result;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only sets end and the error text; the end case in UpdateProcess clears FlagUpdating.
        /// </summary>
        private void UpdateError()
        {
            updateState = UpdateStateSerialA1.end;
            MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateError");
        }


        /// <summary>
        /// If no reply arrives within 200 ms, the state stays handshake and the loop resends. After
        /// a match it pauses 200 ms before moving to erase.
        /// </summary>
        private void Handshake()
        {
            byte[] handshakeCmd = new byte[] { 0xA5,0x01,0x00,0x0C,0x02,0x4C };
            byte[] handshakeRs  = new byte[] { 0xA5,0x01,0x00,0x0C,0xA1,0xAD };

            try
            {
                MainWindow.spHelper.DataBuffer.Clear();
                MainWindow.spHelper.sPort.Write(handshakeCmd, 0, handshakeCmd.Length);

                if (WaitForRes(handshakeRs, 200))
                {
                    StaticMethods.MsDelay(200);
                    updateState = UpdateStateSerialA1.eraseFlash;
                    MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateErase");
                }
            }
            catch
            {
                UpdateError();
            }
        }

        private void EraseFlash()
        {
            byte[] eraseCmd = new byte[] { 0xA5,0x01,0x00,0x08,0x01,0x51 };
            byte[] eraseRs  = new byte[] { 0xA5,0x01,0x00,0x08,0xA1,0xB1 };

            try
            {
                MainWindow.spHelper.DataBuffer.Clear();
                MainWindow.spHelper.sPort.Write(eraseCmd, 0, eraseCmd.Length);

                // Erase gets a fixed 5000 ms, and unlike the handshake, a timeout here ends the
                // update.
                if (WaitForRes(eraseRs, 5000))
                {
                    updateState = UpdateStateSerialA1.transData;
                    MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateTransData");
                }
                else
                {
                    UpdateError();
                }
            }
            catch
            {
                UpdateError();
            }
        }

        /// <summary>
        /// Each written record is followed by a wait for the same reply sequence the erase stage
        /// expects, and a missing reply ends the update.
        /// </summary>
        private void TransData()
        {
            byte[] transdataRs = new byte[] { 0xA5, 0x01, 0x00, 0x08, 0xA1, 0xB1 };

            if (Data == null)  //文件未选择!
            {
                UpdateError();
                return;
            }
            try
            {
                for (int i = 0; i < Data.Count; i++)
                {
                    MainWindow.spHelper.DataBuffer.Clear();

                    #region bin需要跳过的数据点
                    // Only records whose byte 3 is 0x04, 0x00 or 0x01 are sent; others are skipped
                    // with no reply wait and no progress update. A record shorter than four bytes
                    // throws, and the catch turns that into an error.
                    if (Data[i][3] == 0x04 || Data[i][3] == 0x00 || Data[i][3] == 0x01)
                    {
                        MainWindow.spHelper.sPort.Write(Data[i], 0, Data[i].Length);

                        if (WaitForRes(transdataRs, msTimeOutCount))
                        {
                            // Progress counts all records, including skipped ones. For example,
                            // the record at index 49 of 100 sets 0.5.
                            MainWindow.dataModels.UpdatePercentageValue = (i + 1d) / Data.Count;
                        }
                        else
                        {
                            UpdateError();
                            return;
                        }
                    }
                    #endregion
                }

                updateState = UpdateStateSerialA1.finish;
                MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateFinish");
            }
            catch
            {
                UpdateError();
            }
        }

        /// <summary>
        /// The reply to the final command only sets progress to 1. A timeout or an exception still
        /// ends the update, without an error message.
        /// </summary>
        private void Finish()
        {
            byte[] finishCmd = new byte[] { 0xA5,0x01,0x00,0x08,0x02,0x50 };
            byte[] finishRs  = new byte[] { 0xA5,0x01,0x00,0x08,0xA1,0xB1 };
            try
            {
                MainWindow.spHelper.DataBuffer.Clear();
                MainWindow.spHelper.sPort.Write(finishCmd, 0, finishCmd.Length);

                if (WaitForRes(finishRs, msTimeOutCount))
                {
                    MainWindow.dataModels.UpdatePercentageValue = 1;
                    updateState = UpdateStateSerialA1.end;
                }
                else
                {
                    MainWindow.dataModels.UpdatePercentageValue = 1;
                    updateState = UpdateStateSerialA1.end;
                }
            }
            catch
            {
                updateState = UpdateStateSerialA1.end;
            }
        }

        public void UpdateProcess()
        {
            // Always starts at handshake. If FlagDeviceOpened turns false, the loop ends and the
            // state is set to end, but FlagUpdating is cleared only by the end case.
            updateState = UpdateStateSerialA1.handshake;

            while (MainWindow.dataModels.FlagDeviceOpened)
            {
                switch (updateState)
                {
                    case UpdateStateSerialA1.handshake:
                        MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateHandshake");
                        Handshake();
                        break;
                    case UpdateStateSerialA1.eraseFlash:
                        EraseFlash();
                        break;
                    case UpdateStateSerialA1.transData:
                        TransData();
                        break;
                    case UpdateStateSerialA1.finish:
                        Finish();
                        break;
                    case UpdateStateSerialA1.end:
                        MainWindow.dataModels.FlagUpdating = false;
                        return;
                }
            }
            updateState = UpdateStateSerialA1.end;
        }
    }
}
