/*
 * Detects whether the target answers the A1 or the A2 handshake, then hands the Data image to that
 * protocol's object to finish the update. Each probe sends both handshakes, and WaitForMultiRes
 * reports which reply template matched. The A2 path is taken only if the reply also names a known
 * MCU; CheckMCU stores that MCU in canA2 for its later Handshake2.
 */
using System;

namespace CanTest.UpdateProtocol
{
    public class CanUpdateMain : CanUpdateBase
    {
        private CanA1 canA1 = new CanA1();
        private CanA2 canA2 = new CanA2();


        private CanUpdateProtocol JudgeCanUpdateProtocol()
        {
            CanUpdateProtocol result = CanUpdateProtocol.None;

            int ret = -1;
            byte[]  rsData = null;

            // The IDs come from this object's properties. The filter is turned off so replies on
            // either protocol's ID reach the receive buffer.
            canA2.CanA2Init(CanTxID, IsCanTxExtend, CanRxID, IsCanRxExtend, false);

            //设置超时时间
            canA1.msTimeOutCount = msTimeOutCount;
            canA2.msTimeOutCount = msTimeOutCount;
            canA2.msEraseTimeOutCount = msEraseTimeOutCount;

            //初始化协议试探数据的比对数组
            CanUpdateCMD[] canUpdateCMDs = new CanUpdateCMD[2] { canA1.HandshakeRsCMD, canA2.HandshakeRsCMD };

            MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateHandshake");
            //刷新速度过快会让MainWindow.canHelper.IsDeviceConnected变量赋值未来得及执行就改变为了false 导致协议初始化提示错误
            while (MainWindow.canHelper.IsDeviceConnected) 
            {
                try
                {
                    MainWindow.canHelper.CanMsgFrameRxBuffer.Clear(); //发送数据前清空接收
                    MainWindow.canHelper.CanSendData(canA1.HandshakeCMD.CanId, canA1.HandshakeCMD.IsExtend, canA1.HandshakeCMD.Data);
                    MainWindow.canHelper.CanSendData(canA2.HandshakeCMD.CanId, canA2.HandshakeCMD.IsExtend, canA2.HandshakeCMD.Data);

                    // Each probe waits 100 ms. With no reply ret is -1, and unless that is a
                    // defined CanUpdateProtocol value the loop probes again until the device
                    // disconnects.
                    ret = WaitForMultiRes(ref canUpdateCMDs, 100, ref rsData);

                    if (Enum.IsDefined(typeof(CanUpdateProtocol), ret))
                    {
                        result = (CanUpdateProtocol)ret;
                        if(result == CanUpdateProtocol.A2)
                        {
                            if(canA2.CheckMCU(rsData)== false)
                            {
                                return CanUpdateProtocol.None;
                            }
                        }

                        if (result != CanUpdateProtocol.None) { return result; }
                    }
                }
                catch
                {
                    UpdateError();
                    return CanUpdateProtocol.None;
                }
            }

            return result;
        }



        private void UpdateError()
        {
            MainWindow.canHelper.CanDeviceDisableFilter();
            // Clears FlagUpdating directly, because no protocol state machine is running yet to do
            // it in its end case.
            MainWindow.dataModels.FlagUpdating = false;
            MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateError");
        }



        //将刷写过程分阶段拆分,各阶段主体循环不用while
        public override void UpdateProcess()
        {
            while (MainWindow.dataModels.FlagDeviceOpened)
            {
                // The while body runs at most once, because every path returns.
                CanUpdateProtocol protocol = JudgeCanUpdateProtocol();
                if (protocol != CanUpdateProtocol.None)
                {
                    switch (protocol)
                    {
                        case CanUpdateProtocol.A1:
                            canA1.Data = Data;
                            MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateErase");
                            canA1.UpdateProcess(UpdateState.eraseFlash);
                            break;
                        case CanUpdateProtocol.A2:
                            canA2.Data = Data;
                            // A2 resumes at handshake2 because the probe already did its handshake
                            // and set McuType, while A1 is entered at eraseFlash.
                            canA2.UpdateProcess(UpdateState.handshake2);
                            break;
                        default:
                            UpdateError();
                            break;
                    }
                    return;
                }
                else
                {
                    UpdateError();
                    return;
                }
            }
        }
    }
}
