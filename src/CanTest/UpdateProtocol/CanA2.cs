/*
 * Runs the A2 CAN bootloader exchange as a state machine: UpdateProcess loops on updateState and
 * calls one stage method per pass. Each stage sends a fixed eight-byte command through
 * MainWindow.canHelper and waits for a reply that starts with the matching template. The command
 * and reply templates are built once in the constructor and get their IDs from CanA2Init, and
 * Handshake2 and ConvertDataToFrame later write the payload length, MCU type and CRC32 into the
 * start and verify commands. On a good reply a stage moves updateState forward; on some timeouts
 * it leaves the state unchanged so the loop retries; otherwise it calls UpdateError to jump to
 * end. McuType, set by CheckMCU from the handshake reply, must match the type found in the Data
 * image before any flash is erased.
 */
using PCAN_TSMaster;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Text;

namespace CanTest.UpdateProtocol
{
    public class CanA2 : CanUpdateBase
    {
        /// <summary>
        /// Each value travels as one byte. Byte 1 of the handshake reply selects a value through
        /// CheckMCU, and byte 5 of the start command carries it. unKnown does not fit in a byte, so
        /// a reply can never produce it.
        /// </summary>
        public enum MCU_Type
        {
            PIC18F45K80 = 0x00,
            PIC18F46K80 = 0x01,
            GD32F103CB = 0x02,
            GD32F103C8 = 0x03,
            GD32F303CC = 0x04,
            GD32F303CB = 0x05,
            unKnown = 0xFFFF,
        }

        /// <summary>
        /// This is the second byte of an ack reply. Every reply template here expects ok, so any
        /// other code makes WaitForRes return false for that stage.
        /// </summary>
        public enum UpdateACK
        {
            ok = 0x00,
            err = 0x01,
            err_mcu = 0x02,
            err_length = 0x03,
            err_erase = 0x04,
            err_write = 0x05,
            err_verify = 0x06,
            err_ng = 0xFF
        }

        /// <summary>
        /// This is the first byte of each frame. The host sends query and start through reset, and
        /// the target answers the handshake with res and every other command with ack.
        /// </summary>
        public enum UpdateCMD
        {
            query = 0x00,
            start = 0xA0,
            erase = 0xA1,
            data = 0xA2,
            verify = 0xA3,
            reset = 0xA4,
            unlock = 0xAA,
            res = 0xFE,
            ack = 0xFF
        }

        /// <summary>
        /// Filled by CheckMCU from the handshake reply, or set through McuType. Handshake2 compares
        /// it against the type found in the image.
        /// </summary>
        private MCU_Type mcuType;
        /// <summary>
        /// Holds the CRC32 of the 64-byte-padded image. ConvertDataToFrame computes it and copies
        /// it into verifyCMD before any data frame is sent.
        /// </summary>
        private uint crc32Value;

        /// <summary>
        /// Each command/reply pair is a command sent on the TX ID and the reply prefix expected on
        /// the RX ID. The arrays are shared, so bytes written into startCMD or verifyCMD data
        /// persist for every later send.
        /// </summary>
        private CanUpdateCMD handshakeCMD = new CanUpdateCMD();
        private CanUpdateCMD handshakeRsCMD = new CanUpdateCMD();
        private CanUpdateCMD startCMD = new CanUpdateCMD();
        private CanUpdateCMD startRsCMD = new CanUpdateCMD();
        private CanUpdateCMD eraseCMD = new CanUpdateCMD();
        private CanUpdateCMD eraseRsCMD = new CanUpdateCMD();
        private CanUpdateCMD transCMD = new CanUpdateCMD();
        private CanUpdateCMD transRsCMD = new CanUpdateCMD();
        private CanUpdateCMD verifyCMD = new CanUpdateCMD();
        private CanUpdateCMD verifyRsCMD = new CanUpdateCMD();
        private CanUpdateCMD resetCMD = new CanUpdateCMD();
        private CanUpdateCMD resetRsCMD = new CanUpdateCMD();

        private UpdateState updateState;


        public CanA2()
        {
            #region StaticParam
            // Command templates pad unused bytes with 0xFF. Reply templates are only as long as
            // the prefix WaitForRes must compare: handshakeRsCMD checks just the first byte 0xFE
            // and leaves byte 1 for CheckMCU, while the ack templates require FF 00.
            handshakeCMD.Data = new byte[8] { (byte)UpdateCMD.query, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            handshakeRsCMD.Data = new byte[1] { (byte)UpdateCMD.res };
            startCMD.Data = new byte[8] { (byte)UpdateCMD.start,0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            startRsCMD.Data = new byte[2] { (byte)UpdateCMD.ack,(byte)UpdateACK.ok };
            eraseCMD.Data = new byte[8] { (byte)UpdateCMD.erase, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            eraseRsCMD.Data = new byte[2] { (byte)UpdateCMD.ack, (byte)UpdateACK.ok };
            transCMD.Data = new byte[8] { (byte)UpdateCMD.data, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            transRsCMD.Data = new byte[2] { (byte)UpdateCMD.ack, (byte)UpdateACK.ok };
            verifyCMD.Data = new byte[8] { (byte)UpdateCMD.verify, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            verifyRsCMD.Data = new byte[2] { (byte)UpdateCMD.ack, (byte)UpdateACK.ok };
            resetCMD.Data = new byte[8] { (byte)UpdateCMD.reset, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            resetRsCMD.Data = new byte[2] { (byte)UpdateCMD.ack, (byte)UpdateACK.ok };
            #endregion

            //调用初始化方法
            CanTxID = 1638;
            IsCanTxExtend = false;
            CanRxID = 1639;
            IsCanRxExtend = false;
            // The defaults are standard 11-bit IDs, 1638 (0x666) for commands and 1639 (0x667) for
            // replies, with the receive filter off. Because CanA2Init calls MainWindow.canHelper,
            // that static helper must already exist when a CanA2 is constructed.
            CanA2Init(CanTxID, IsCanTxExtend, CanRxID, IsCanRxExtend,false);
        }

        public MCU_Type McuType { get => mcuType; set => mcuType = value; }
        public uint CRC32Value { get => crc32Value; }
        public CanUpdateCMD HandshakeCMD { get => handshakeCMD; }
        public CanUpdateCMD HandshakeRsCMD { get => handshakeRsCMD;}

        /// <summary>
        /// These private read-only views return the same array instances as the fields. The stage
        /// methods therefore send whatever Handshake2 and ConvertDataToFrame last wrote into them.
        /// </summary>
        private CanUpdateCMD StartCMD { get => startCMD; }
        private CanUpdateCMD StartRsCMD { get => startRsCMD; }
        private CanUpdateCMD EraseCMD { get => eraseCMD; }
        private CanUpdateCMD EraseRsCMD { get => eraseRsCMD; }
        private CanUpdateCMD TransCMD { get => transCMD; }
        private CanUpdateCMD TransRsCMD { get => transRsCMD; }
        private CanUpdateCMD VerifyCMD { get => verifyCMD; }
        private CanUpdateCMD VerifyRsCMD { get => verifyRsCMD; }
        private CanUpdateCMD ResetCMD { get => resetCMD; }
        private CanUpdateCMD ResetRsCMD { get => resetRsCMD; }

        public UpdateState UpdateState { get => updateState; }

        public bool CheckProtocol()
        {
            bool result = false;
            return result;
        }

        /// <summary>
        /// Stores the IDs and writes them into all twelve templates. Commands take the TX ID and
        /// frame type, and reply templates take the RX ID and frame type, because WaitForRes
        /// matches incoming frames against the reply template's ID. With isFilterEnable the device
        /// filter is narrowed to the RX ID; otherwise filtering is turned off, as CanUpdateMain
        /// does while probing.
        /// </summary>
        public void CanA2Init(uint canTxId, bool isCanTxExtend, uint canRxId, bool isCanRxExtend ,bool isFilterEnable)
        {
            CanTxID = canTxId;
            IsCanTxExtend = isCanTxExtend;
            CanRxID = canRxId;
            IsCanRxExtend = isCanRxExtend;

            handshakeCMD.CanId = canTxId;
            handshakeCMD.IsExtend = isCanTxExtend;
            handshakeRsCMD.CanId = canRxId;
            handshakeRsCMD.IsExtend = isCanRxExtend;
           
            
            startCMD.CanId = canTxId;
            startCMD.IsExtend = isCanTxExtend;
            startRsCMD.CanId = canRxId;
            startRsCMD.IsExtend = isCanRxExtend;
            
            eraseCMD.CanId = canTxId;
            eraseCMD.IsExtend = isCanTxExtend;
            eraseRsCMD.CanId = canRxId;
            eraseRsCMD.IsExtend = isCanRxExtend;

            transCMD.CanId = canTxId;
            transCMD.IsExtend = isCanTxExtend;
            transRsCMD.CanId = canRxId;
            transRsCMD.IsExtend = isCanRxExtend;

            verifyCMD.CanId = canTxId;
            verifyCMD.IsExtend = isCanTxExtend;
            verifyRsCMD.CanId = canRxId;
            verifyRsCMD.IsExtend = isCanRxExtend;
            
            resetCMD.CanId = canTxId;
            resetCMD.IsExtend = isCanTxExtend;
            resetRsCMD.CanId = canRxId;
            resetRsCMD.IsExtend = isCanRxExtend;

            if (isFilterEnable)
            {
                MainWindow.canHelper.CanDeviceSetFilter(canRxId, isCanRxExtend);
            }
            else
            {
                MainWindow.canHelper.CanDeviceDisableFilter();
            }
        }

        /// <summary>
        /// Decodes the whole image as ASCII, upper-cases it and searches for the GD32 enum names as
        /// substrings in a fixed order, so the first name found wins. For example, an image
        /// containing the text gd32f303cc yields GD32F303CC. Null gives unKnown, and an image with
        /// none of the four names is treated as GD32F103CB. The PIC names are never searched for.
        /// </summary>
        private MCU_Type GetMcuTypeFromBinData(byte[] binData)
        {
            MCU_Type result = MCU_Type.unKnown;

            if (binData == null) { return result; }
            string binString = Encoding.ASCII.GetString(binData);
            binString = binString.ToUpper();

            if (binString.Contains(MCU_Type.GD32F103CB.ToString()))
            {
                result = MCU_Type.GD32F103CB;
            }
            else if (binString.Contains(MCU_Type.GD32F103C8.ToString()))
            {
                result = MCU_Type.GD32F103C8;
            }
            else if (binString.Contains(MCU_Type.GD32F303CC.ToString()))
            {
                result = MCU_Type.GD32F303CC;
            }
            else if (binString.Contains(MCU_Type.GD32F303CB.ToString()))
            {
                result = MCU_Type.GD32F303CB;
            }
            else
            {
                result = MCU_Type.GD32F103CB;//如果未检测到bin里的MCUType,那么所有数据写入默认为GD32F103CB
            }

            return result;
        }

        /// <summary>
        /// First pads the image with 0xFF to a multiple of 64 bytes. It then stores the CRC32 of
        /// the padded image in crc32Value and in verifyCMD bytes 1..4, big-endian. Finally it
        /// splits each 64-byte block into 11 frames of [0xA2, j, six bytes]. For example, a
        /// 100-byte image pads to 128 bytes and gives 22 frames, and block 1 frame 10 holds padded
        /// bytes 124..127.
        /// </summary>
        private List<byte[]> ConvertDataToFrame(byte[] data)
        {
            List<byte[]> result = new List<byte[]>();

            // An empty image returns no frames before the CRC step, so crc32Value and verifyCMD
            // keep their previous contents.
            if (data.Length == 0) { return result; }

            byte[] dataPad = PadDataToFixedLength(data, 64);

            // Seed 0 is passed with no final inversion, and the CRC covers the 0xFF padding as
            // well as the Data bytes.
            crc32Value = GetCRC32Value(dataPad, 0, (uint)dataPad.Length, 0);
            verifyCMD.Data[1] = (byte)((CRC32Value >> 24) & 0xff);
            verifyCMD.Data[2] = (byte)((CRC32Value >> 16) & 0xff);
            verifyCMD.Data[3] = (byte)((CRC32Value >> 8) & 0xff);
            verifyCMD.Data[4] = (byte)((CRC32Value >> 0) & 0xff);

            for (int i = 0; i < dataPad.Length / 64; i++)
            {
                for (int j = 0; j < 11; j++)
                {
                    byte[] elem = new byte[8];
                    elem[2] = dataPad[i * 64 + j * 6 + 0];
                    elem[3] = dataPad[i * 64 + j * 6 + 1];
                    elem[4] = dataPad[i * 64 + j * 6 + 2];
                    elem[5] = dataPad[i * 64 + j * 6 + 3];
                    // Six bytes per frame over frames 0..9 covers block offsets 0..59. The
                    // eleventh frame (j == 10) takes offsets 60..63 and fills its last two slots
                    // with 0xFF, so it never reads past the block.
                    if (j < 10)
                    {
                        elem[6] = dataPad[i * 64 + j * 6 + 4];
                        elem[7] = dataPad[i * 64 + j * 6 + 5];
                    }
                    else
                    {
                        elem[6] = 0xFF;
                        elem[7] = 0xFF;
                    }

                    elem[0] = (byte)(UpdateCMD.data);
                    elem[1] = (byte)j;
                    result.Add(elem);
                }
            }

            return result;
        }

        /// <summary>
        /// Jumps the state machine to end and turns filtering off. FlagUpdating is cleared
        /// afterwards by the end case in UpdateProcess, and callers may overwrite the status
        /// message right after, as Handshake2 does.
        /// </summary>
        private void UpdateError()
        {
            updateState = UpdateState.end;
            MainWindow.canHelper.CanDeviceDisableFilter();
            MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateError");
        }

        /// <summary>
        /// Accepts a reply only if it has at least two bytes and byte 1 is a defined MCU_Type
        /// value. That means 0..5, since a byte can never reach unKnown (0xFFFF). On success
        /// McuType is set as a side effect.
        /// </summary>
        public bool CheckMCU(byte[] rsData)
        {
            bool result = false;
            if (rsData.Length < 2) { return result; }

            if (Enum.IsDefined(typeof(MCU_Type), (int)rsData[1]))
            {
                McuType = (MCU_Type)rsData[1];
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Sends the query and waits 100 ms for a frame starting with 0xFE on the reply ID. On
        /// timeout updateState stays handshake, so UpdateProcess sends the query again on its next
        /// pass until a reply arrives or the device closes.
        /// </summary>
        private void Handshake()
        {
            byte[] rsData = null;

            MainWindow.canHelper.CanDeviceSetFilter(HandshakeRsCMD.CanId, HandshakeRsCMD.IsExtend); //设置过滤器
            try
            {
                // The receive buffer is cleared before every send, so WaitForRes only sees frames
                // that arrive after this command.
                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(HandshakeCMD.CanId, HandshakeCMD.IsExtend, HandshakeCMD.Data);

                if (WaitForRes(HandshakeRsCMD, 100, ref rsData))
                {
                    if (CheckMCU(rsData)) //MCU Check
                    {
                        updateState = UpdateState.handshake2;
                        MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateHandshake");
                    }
                    else
                    {
                        UpdateError();
                    }
                }
            }
            catch
            {
                UpdateError();
            }
        }

        /// <summary>
        /// Writes the image length big-endian into start bytes 1..4 and McuType into byte 5. For
        /// example, a 128000-byte image (0x0001F400) gives 00 01 F4 00. The unpadded Data.Length is
        /// sent, not the 64-byte-padded size used for the frames.
        /// </summary>
        private void Handshake2()
        {
            MainWindow.canHelper.CanDeviceSetFilter(StartRsCMD.CanId, StartRsCMD.IsExtend); //设置过滤器

            int dataTotalLen = Data.Length;
            startCMD.Data[1] = (byte)((dataTotalLen >> 24) & 0xff);
            startCMD.Data[2] = (byte)((dataTotalLen >> 16) & 0xff);
            startCMD.Data[3] = (byte)((dataTotalLen >> 8) & 0xff);
            startCMD.Data[4] = (byte)((dataTotalLen >> 0) & 0xff);
            startCMD.Data[5] = (byte)(McuType);

            try
            {
                // The type reported by the target must equal the type found in the image, or the
                // update ends before anything is erased. In that case the generic error text is
                // replaced by the file-format message.
                if(McuType != GetMcuTypeFromBinData(Data))
                {
                    UpdateError();
                    MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgFileFormatError");
                    return;
                }

                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(StartCMD.CanId, StartCMD.IsExtend, StartCMD.Data);

                // Waits 50 ms. On timeout the state stays handshake2, and the next pass rebuilds
                // and resends the same start command.
                if (WaitForRes(StartRsCMD, 50))
                {
                    updateState = UpdateState.start;
                    WaitForMs(5);
                    MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateStart");
                }
            }
            catch
            {
                UpdateError();
            }
        }

        /// <summary>
        /// Resends the start command exactly as Handshake2 last filled it, so this stage depends on
        /// Handshake2 having run first. A timeout on msTimeOutCount leaves the state at start and
        /// retries.
        /// </summary>
        private void Start()
        {
            MainWindow.canHelper.CanDeviceSetFilter(StartRsCMD.CanId, StartRsCMD.IsExtend); //设置过滤器

            try
            {
                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(StartCMD.CanId, StartCMD.IsExtend, StartCMD.Data);

                if (WaitForRes(StartRsCMD, msTimeOutCount))
                {
                    updateState = UpdateState.eraseFlash;
                    MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateErase");
                }
            }
            catch
            {
                UpdateError();
            }
        }

        /// <summary>
        /// Erase has its own, longer timeout: msEraseTimeOutCount, 8000 ms unless a caller changes
        /// it. Unlike the earlier stages, a timeout here ends the update with an error. The 100 ms
        /// pause after the ack comes before the first data frame.
        /// </summary>
        private void EraseFlash()
        {
            MainWindow.canHelper.CanDeviceSetFilter(EraseRsCMD.CanId, EraseRsCMD.IsExtend); //设置过滤器
            try
            {
                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(EraseCMD.CanId, EraseCMD.IsExtend, EraseCMD.Data);

                if (WaitForRes(EraseRsCMD, msEraseTimeOutCount))
                {
                    updateState = UpdateState.transData;
                    WaitForMs(100);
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
        /// Sends the frames one at a time and waits for an FF 00 ack after each, so only one frame
        /// is outstanding at any moment. A missing or different ack ends the update. Progress is
        /// frames acked over total; for example, 11 of 22 gives 0.5.
        /// </summary>
        private void TransData()
        {
            if (Data == null)  //文件未选择!
            {
                UpdateError();
                return;
            }
            MainWindow.canHelper.CanDeviceSetFilter(TransRsCMD.CanId, TransRsCMD.IsExtend); //设置过滤器

            // Building the frames also computes the CRC that Verify sends, so Verify has to run
            // after this stage.
            List<byte[]> dataFrames = ConvertDataToFrame(Data);

            try
            {
                for (int i = 0; i < dataFrames.Count; i++)
                {
                    MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                    MainWindow.canHelper.CanSendData(TransCMD.CanId, TransCMD.IsExtend, dataFrames[i]);
               
                    if (WaitForRes(TransRsCMD, msTimeOutCount))
                    {
                        MainWindow.dataModels.UpdatePercentageValue = (i + 1d) / dataFrames.Count;
                    }
                    else
                    {
                        UpdateError();
                        return;
                    }

                    WaitForMs(2);
                }
                updateState = UpdateState.verify;
                MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateVerify");
            }
            catch
            {
                UpdateError();
            }
        }

        /// <summary>
        /// Sends the CRC32 stored in verifyCMD by ConvertDataToFrame. An ack moves to reset, and a
        /// timeout ends with an error.
        /// </summary>
        private void Verify()
        {
            MainWindow.canHelper.CanDeviceSetFilter(VerifyRsCMD.CanId, VerifyRsCMD.IsExtend); //设置过滤器

            try
            {
                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(VerifyCMD.CanId, VerifyCMD.IsExtend, VerifyCMD.Data);

                if (WaitForRes(VerifyRsCMD, msTimeOutCount))
                {
                    MainWindow.dataModels.UpdatePercentageValue = 1;
                    updateState = UpdateState.reset;
                    MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateReset");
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
        /// The reset ack is optional: with or without it the state becomes end with the finish
        /// message. Only the progress value depends on the reply.
        /// </summary>
        private void Reset()
        {
            MainWindow.canHelper.CanDeviceSetFilter(ResetRsCMD.CanId, ResetRsCMD.IsExtend); //设置过滤器

            try
            {
                MainWindow.canHelper.CanMsgFrameRxBuffer.Clear();
                MainWindow.canHelper.CanSendData(ResetCMD.CanId, ResetCMD.IsExtend, ResetCMD.Data);

                if (WaitForRes(ResetRsCMD, msTimeOutCount))
                {
                    MainWindow.dataModels.UpdatePercentageValue = 1;
                }

                updateState = UpdateState.end; 
                MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateFinish");
            }
            catch
            {
                UpdateError();
            }
        }

        //将刷写过程分阶段拆分,各阶段主体循环不用while
        public override void UpdateProcess(UpdateState updateS)
        {
            // The starting state lets callers skip stages; CanUpdateMain enters at handshake2
            // after its own probe has set McuType. Each pass runs one stage, which advances
            // updateState, leaves it for a retry, or sets end. If FlagDeviceOpened becomes false,
            // the loop exits without running the end case, so FlagUpdating and the filter are left
            // as they were.
            updateState = updateS;

            while (MainWindow.dataModels.FlagDeviceOpened)
            {
                switch (updateState)
                {
                    case UpdateState.handshake:
                        MainWindow.dataModels.StatusMsg = (string)App.Current.FindResource("MsgUpdateHandshake");
                        Handshake();
                        break;
                    case UpdateState.handshake2:
                        Handshake2();
                        break;
                    case UpdateState.start:
                        Start();
                        break;
                    case UpdateState.eraseFlash:
                        EraseFlash();
                        break;
                    case UpdateState.transData:
                        TransData();
                        break;
                    case UpdateState.verify:
                        Verify();
                        break;
                    case UpdateState.reset:
                        Reset();
                        break;
                    // end is the only exit that clears FlagUpdating and disables the filter.
                    case UpdateState.end:
                        MainWindow.dataModels.FlagUpdating = false;
                        MainWindow.canHelper.CanDeviceDisableFilter();
                        return;
                }
            }
        }
    }
}
