/*
 * Runs a CAN firmware update as a state machine that moves from handshake through flash erase,
 * start and data transfer to finish. Each step sets the adapter filter to the expected reply ID,
 * clears the shared receive buffer, sends one command frame and waits for the matching reply
 * before advancing the state. All device access and status output go through MainWindow's static
 * canHelper and dataModels, and the loop stops as soon as FlagDeviceOpened turns false. Any
 * exception, or any missed reply after the handshake, goes through UpdateError to the end state.
 */
using System.Collections.Generic;
using CanTest.CanDriver;
using System.Windows;

namespace CanTest.UpdateProtocol
{
    /// <summary>
    /// Every command and data frame here ends with the fixed pair 0x5D 0xD5; data frames carry six
    /// payload bytes before it.
    /// </summary>
    public class CanA1 : CanUpdateBase
    {
        /// <summary>
        /// Current step, written by the step methods and read by UpdateProcess on each pass.
        /// </summary>
        UpdateState updateState;

        /// <summary>
        /// Each command has a reply template whose CanId is the one the filter is set to; each pair
        /// differs only in the order of the last two ID bytes, e.g. 0x14E1FFA1 out and 0x14E1A1FF
        /// back.
        /// </summary>
        CanUpdateCMD handshakeCMD = new CanUpdateCMD();
        CanUpdateCMD handshakeRsCMD = new CanUpdateCMD();
        CanUpdateCMD eraseCMD = new CanUpdateCMD();
        CanUpdateCMD eraseRsCMD = new CanUpdateCMD();
        CanUpdateCMD startCMD = new CanUpdateCMD();
        CanUpdateCMD startRsCMD = new CanUpdateCMD();
        CanUpdateCMD transCMD = new CanUpdateCMD();
        CanUpdateCMD transRsCMD = new CanUpdateCMD();
        public CanA1()
        {
            handshakeCMD.CanId = 0x14E1FFA1;
            handshakeCMD.IsExtend = true;
            handshakeCMD.Data = new byte[8] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xD5 };
            handshakeRsCMD.CanId = 0x14E1A1FF;
            handshakeRsCMD.IsExtend = true;
            handshakeRsCMD.Data = new byte[8] { 0xA1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xD5 };
            eraseCMD.CanId = 0x14D1FFA1;
            eraseCMD.IsExtend = true;
            eraseCMD.Data = new byte[8] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xD5 };
            eraseRsCMD.CanId = 0x14D1A1FF;
            eraseRsCMD.IsExtend = true;
            eraseRsCMD.Data = new byte[8] { 0xA1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xD5 };
            startCMD.CanId = 0x14D2FFA1;
            startCMD.IsExtend = true;
            // Start sends only four bytes, unlike the eight-byte frames of the other commands.
            startCMD.Data = new byte[4] { 0x00, 0x00, 0x5D, 0xD5 };
            startRsCMD.CanId = 0x14D2A1FF;
            startRsCMD.IsExtend = true;
            startRsCMD.Data = new byte[8] { 0xA1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xD5 };
            transCMD.CanId = 0x14D3FFA1;
            transCMD.IsExtend = true;
            transCMD.Data = new byte[8] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xD5 };
            transRsCMD.CanId = 0x14D3A1FF;
            transRsCMD.IsExtend = true;
            transRsCMD.Data = new byte[8] { 0xA1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5D, 0xD5 };
        }
        public CanUpdateCMD HandshakeCMD
        {
            get
            {
                return handshakeCMD;
            }
        }
        public CanUpdateCMD HandshakeRsCMD
        {
            get
            {
                return handshakeRsCMD;
            }
        }
        CanUpdateCMD EraseCMD
        {
            get
            {
                return eraseCMD;
            }
        }
        CanUpdateCMD EraseRsCMD
        {
            get
            {
                return eraseRsCMD;
            }
        }
        CanUpdateCMD StartCMD
        {
            get
            {
                return startCMD;
            }
        }
        CanUpdateCMD StartRsCMD
        {
            get
            {
                return startRsCMD;
            }
        }
        CanUpdateCMD TransCMD
        {
            get
            {
                return transCMD;
            }
        }
        CanUpdateCMD TransRsCMD
        {
            get
            {
                return transRsCMD;
            }
        }
        public UpdateState UpdateState
        {
            get
            {
                return updateState;
            }
        }
        List<byte[]> ConvertDataToFrame(byte[] data)
        {
            List<byte[]> list = new List<byte[]>();
            // Empty input yields no frames, so TransData goes straight to finish.
            if (data.Length == 0)
            {
                return list;
            }
            int i;

            byte[] frameData = PadDataToFixedLength(data, 120);

            // Only whole six-byte groups become frames, e.g. a padded length of 240 gives 40
            // frames; bytes past the last full group are not sent.
            for (i = 0; i < frameData.Length / 6; i++)
            {
                byte[] buffer = new byte[8];
                buffer[0] = frameData[i * 6 + 0];
                buffer[1] = frameData[i * 6 + 1];
                buffer[2] = frameData[i * 6 + 2];
                buffer[3] = frameData[i * 6 + 3];
                buffer[4] = frameData[i * 6 + 4];
                buffer[5] = frameData[i * 6 + 5];

                buffer[6] = 0x5D;
                buffer[7] = 0xD5;
                list.Add(buffer);
            }
            return list;
        }
        /// <summary>
        /// Setting end makes UpdateProcess clear FlagUpdating and return on its next pass; the
        /// filter is removed here as well.
        /// </summary>
        void UpdateError()
        {
            updateState = UpdateState.end;
            MainWindow.canHelper.CanDeviceDisableFilter();
            MainWindow.dataModels.StatusMsg = (string)Application.Current.FindResource("MsgUpdateError");
        }
        void Handshake()
        {
            // The filter is set before the buffer is cleared and the frame sent, so only frames
            // carrying the reply ID collect while WaitForRes runs.
            MainWindow.canHelper.CanDeviceSetFilter(HandshakeRsCMD.CanId, HandshakeRsCMD.IsExtend);
            try
            {
                // Clearing drops frames left from an earlier step, so an old reply cannot satisfy
                // this wait.
                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(HandshakeCMD.CanId, HandshakeCMD.IsExtend, HandshakeCMD.Data);
                // With no reply within 100 the state stays handshake, so UpdateProcess sends the
                // handshake again on its next pass; only an exception ends the update here.
                if (WaitForRes(HandshakeRsCMD, 100))
                {
                    WaitForMs(200);
                    updateState = UpdateState.eraseFlash;
                    MainWindow.dataModels.StatusMsg = (string)Application.Current.FindResource("MsgUpdateErase");
                }
            }
            catch
            {
                UpdateError();
            }
        }
        void EraseFlash()
        {
            MainWindow.canHelper.CanDeviceSetFilter(EraseRsCMD.CanId, EraseRsCMD.IsExtend);
            try
            {
                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(EraseCMD.CanId, EraseCMD.IsExtend, EraseCMD.Data);
                // Erase waits with msEraseTimeOutCount rather than msTimeOutCount; a missed reply
                // ends the update.
                if (WaitForRes(EraseRsCMD, msEraseTimeOutCount))
                {
                    updateState = UpdateState.start;
                    MainWindow.dataModels.StatusMsg = (string)Application.Current.FindResource("MsgUpdateStart");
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
        void Start()
        {
            MainWindow.canHelper.CanDeviceSetFilter(StartRsCMD.CanId, StartRsCMD.IsExtend);
            try
            {
                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(StartCMD.CanId, StartCMD.IsExtend, StartCMD.Data);
                if (WaitForRes(StartRsCMD, msTimeOutCount))
                {
                    updateState = UpdateState.transData;
                    MainWindow.dataModels.StatusMsg = (string)Application.Current.FindResource("MsgUpdateTransData");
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
        void TransData()
        {
            // Data is the binary image taken from HexFileHelper.BinData; null ends the update
            // instead of sending nothing.
            if (Data == null)
            {
                UpdateError();
                return;
            }
            MainWindow.canHelper.CanDeviceSetFilter(TransRsCMD.CanId, TransRsCMD.IsExtend);
            List<byte[]> frameList = ConvertDataToFrame(Data);
            try
            {
                for (int i = 0; i < frameList.Count; i++)
                {
                    // Frames are acknowledged one at a time: the buffer is cleared, the frame
                    // sent, and its reply awaited before the next frame goes out.
                    MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                    MainWindow.canHelper.CanSendData(TransCMD.CanId, TransCMD.IsExtend, frameList[i]);
                    if (WaitForRes(TransRsCMD, msTimeOutCount))
                    {
                        // Progress is a fraction from 0 to 1; with 40 frames it reads 0.025 after
                        // the first and 1 after the last.
                        MainWindow.dataModels.UpdatePercentageValue = (i + 1d) / frameList.Count;
                    }
                    else
                    {
                        UpdateError();
                        return;
                    }
                    WaitForMs(2);
                }
                updateState = UpdateState.finish;
                MainWindow.dataModels.StatusMsg = (string)Application.Current.FindResource("MsgUpdateFinish");
            }
            catch
            {
                UpdateError();
            }
        }
        void Finish()
        {
            // Sets the bar to full even when there were no frames to send.
            MainWindow.dataModels.UpdatePercentageValue = 1;
            updateState = UpdateState.end;
        }
        public override void UpdateProcess(UpdateState updateS)
        {
            this.updateState = updateS;
            // The loop runs only while a device is open; closing the device from the window ends
            // it without passing through the end case.
            while (MainWindow.dataModels.FlagDeviceOpened)
            {
                switch (this.updateState)
                {
                    case UpdateState.handshake:
                        MainWindow.dataModels.StatusMsg = (string)Application.Current.FindResource("MsgUpdateHandshake");
                        Handshake();
                        break;

                    case UpdateState.eraseFlash:
                        EraseFlash();
                        break;
                    case UpdateState.start:
                        Start();
                        break;
                    case UpdateState.transData:
                        TransData();
                        break;
                    case UpdateState.finish:
                        Finish();
                        break;
                    case UpdateState.end:
                        // Normal exit: clears FlagUpdating and removes the reply filter.
                        MainWindow.dataModels.FlagUpdating = false;
                        MainWindow.canHelper.CanDeviceDisableFilter();
                        return;
                }
            }
            // Reached only when FlagDeviceOpened turned false during the update; FlagUpdating is
            // not touched here.
            this.updateState = UpdateState.end;
        }
    }
}
