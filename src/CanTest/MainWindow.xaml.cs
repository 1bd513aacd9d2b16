/*
 * Drives the flashing window: it fills a shared binding model with device, channel, MCU and
 * protocol defaults, opens or closes a serial or CAN device, picks a HEX file and starts the
 * update on a background thread. The model and the serial, CAN and HEX helpers are static fields,
 * so the update objects started here read and write the same model and device helpers from their
 * own thread. A device must be opened before an update can start, and closing the device aborts
 * the update thread. Switching language swaps the merged resource dictionary in which every
 * FindResource message key is looked up.
 */
using System;
using System.Windows;
using System.Media;
using System.Threading;
using Microsoft.Win32;
using CanTest.UpdateProtocol;
using CanTest.MyHelperClass;
using CanTest.SerialPortDriver;
using CanTest.CanDriver;
using System.Windows.Controls;
using System.Globalization;


namespace CanTest
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static so the update classes can reach it as MainWindow.dataModels from the worker
        /// thread; it is also the window's DataContext, so the status text and progress they set
        /// reach the bound controls.
        /// </summary>
        public static BindingDataModels dataModels = new BindingDataModels();
        private static readonly object sign = new object();

        public static bool StartSend = false;
        public static HexFileHelper hexFileHelper = new HexFileHelper();
        public static SerialPortHelper spHelper = new SerialPortHelper();
        public static CanHelper canHelper = new CanHelper();
        /// <summary>
        /// Holds the most recent update worker so the close button can abort it; each update click
        /// replaces the reference.
        /// </summary>
        private Thread updateThread;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = dataModels;

            dataModels.DeviceType.Add("Serial_Port");
            dataModels.DeviceType.Add("CAN");
            // Index 1 is the second entry added above, so CAN is preselected.
            dataModels.CurrentDeviceTypeIndex = 1;

            dataModels.DeviceIndex.Add(0);
            dataModels.DeviceIndex.Add(1);
            dataModels.CurrentDeviceIndex = 0;

            dataModels.DeviceChannel.Add(0);
            dataModels.DeviceChannel.Add(1);
            dataModels.CurrentDeviceChannel = 0;

            dataModels.CurrentDeviceWorkMode = 0;

            dataModels.MCU.Add("PIC18F45K80");
            dataModels.MCU.Add("KV11Z128");

            dataModels.UpdatePercentageValue = 0;
            // Default IDs handed to CanUpdateMain as its transmit and receive IDs when a CAN
            // update starts.
            dataModels.UpdateTxID = 0x666;
            dataModels.UpdateRxID = 0x667;
            // Copied into the protocol object's msTimeOutCount each time an update starts.
            dataModels.UpdateTimeOutLimit = 500;
            dataModels.FlagDeviceOpened = false;

            dataModels.FlagSendSingle = true;
            dataModels.SingleFrame.data = new byte[8] { 0, 1, 2, 3, 4, 5, 6, 7 };
            dataModels.MsgCountToSend = 1;       //可修改
            dataModels.SendInterval = 0;            //可修改

        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first two tabs change the window state; selecting any other tab keeps the
            // current one.
            if (tabControl.SelectedIndex == 0) WindowState = WindowState.Normal;
            if (tabControl.SelectedIndex == 1) WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// 打开hex文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnOpenHex_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();                     //打开一个文件对话框
            openFileDialog.Filter = "(*.hex)|*.hex";
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                dataModels.HexFilePath = openFileDialog.FileName;
            }

        }
        /// <summary>
        /// 打开设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnOpenDevice_Click(object sender, RoutedEventArgs e)
        {
            // A click while a device is already open does nothing, so a device is never
            // initialised twice.
            if (dataModels.FlagDeviceOpened == false)
            {
                if (dataModels.CurrentDeviceType == "Serial_Port")
                {
                    if (spHelper.SerialInit(dataModels.CurrentSerialPortName, dataModels.CurrentSerialBaudRate,
                        dataModels.CurrentSerialParity))
                    {
                        dataModels.FlagDeviceOpened = true;
                        dataModels.StatusMsg = (string)FindResource("MsgInitDeviceSucceed");
                    }
                    else
                    {
                        dataModels.StatusMsg = (string)FindResource("MsgOpenDeviceFail");
                    }
                }
                else if (dataModels.CurrentDeviceType == "CAN")
                {
                    CanConfig canConfigure = new CanConfig();
                    canConfigure.CanBaud = dataModels.CurrentDeviceBaudRate;
                    canConfigure.Mode = CanWorkMode.Normal;
                    canConfigure.Filter = CanFilterType.All;
                    // Success is judged only by the returned type: any value other than NONE
                    // counts as an opened device.
                    if (canHelper.GetCanDeviceType(canConfigure, dataModels.CurrentDeviceChannel) != CanDevType.NONE)
                    {
                        dataModels.FlagDeviceOpened = true;
                        dataModels.StatusMsg = (string)FindResource("MsgInitDeviceSucceed");
                    }
                    else
                    {
                        dataModels.StatusMsg = (string)FindResource("MsgOpenDeviceFail");
                    }
                }
            }
        }
        /// <summary>
        /// 关闭设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnCloseDevice_Click(object sender, RoutedEventArgs e)
        {
            // Both branches abort a running update thread and clear FlagUpdating as well as
            // FlagDeviceOpened, so the next update click starts from a closed, idle state.
            if (dataModels.CurrentDeviceType == "Serial_Port")          //串口设备
            {
                spHelper.SerialClose();
                if (updateThread != null)
                {
                    if (updateThread.IsAlive == true)
                        updateThread.Abort();
                }
                dataModels.StatusMsg = (string)FindResource("MsgDeviceClose");
                dataModels.FlagDeviceOpened = false;
                dataModels.FlagUpdating = false;
            }
            else if (dataModels.CurrentDeviceType == "CAN")
            {
                if (updateThread != null)
                {
                    if (updateThread.IsAlive == true)
                        updateThread.Abort();
                }
                // Runs after the abort, so the adapter named by DeviceType is closed only once the
                // worker has been told to stop.
                canHelper.CanDeviceClose(canHelper.DeviceType);
                dataModels.StatusMsg = (string)FindResource("MsgDeviceClose");
                dataModels.FlagDeviceOpened = false;
                dataModels.FlagUpdating = false;
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // LCID 2052, which the code marks as ZH-CN, and the other listed IDs select Chinese;
            // every other culture selects English.
            int lcid = CultureInfo.CurrentCulture.LCID;//得到当前系统本地区域        
            switch (lcid)
            {
                case 2052://ZH-CN "CHS"
                case 3076:
                case 5124:
                case 4100:
                case 1028:
                    SetLangToZH_CN();
                    // ChangeLanguage false means Chinese is showing and true means English;
                    // ButtonChangeLang relies on this pairing when it toggles.
                    dataModels.ChangeLanguage = false;
                    break;

                default: //其他
                    SetLangToEN_US();
                    dataModels.ChangeLanguage = true;
                    break;
            }
        }

        private void ButtonChangeLang(object sender, RoutedEventArgs e)
        {
            // The flag is flipped first and then the dictionary for its new value is loaded, e.g.
            // false (Chinese) becomes true and en_US.xaml is loaded.
            dataModels.ChangeLanguage = !dataModels.ChangeLanguage;

            if (dataModels.ChangeLanguage == true)
            {
                SetLangToEN_US();
            }
            else
            {
                SetLangToZH_CN();
            }
        }

        static void SetLangToZH_CN()
        {
            ResourceDictionary langRd = null;

            try
            {
                // A load failure is swallowed and leaves langRd null, so the current language
                // stays in place.
                langRd = Application.LoadComponent(new Uri(@"lang\zh_CN.xaml", UriKind.Relative)) as ResourceDictionary;
            }
            catch (Exception)
            {
            }

            if (langRd != null)
            {
                if (Application.Current.Resources.MergedDictionaries.Count > 0)
                {
                    // Every merged dictionary is removed, not only a previous language file, so
                    // the language dictionary has to be the only one merged into the application
                    // resources.
                    Application.Current.Resources.MergedDictionaries.Clear();
                }

                Application.Current.Resources.MergedDictionaries.Add(langRd);
            }
        }
        static void SetLangToEN_US()
        {
            ResourceDictionary langRd = null;

            try
            {
                // Same steps as SetLangToZH_CN, with the English dictionary.
                langRd = Application.LoadComponent(new Uri(@"lang\en_US.xaml", UriKind.Relative)) as ResourceDictionary;
            }
            catch (Exception)
            {
            }

            if (langRd != null)
            {
                if (Application.Current.Resources.MergedDictionaries.Count > 0)
                {
                    Application.Current.Resources.MergedDictionaries.Clear();
                }

                Application.Current.Resources.MergedDictionaries.Add(langRd);
            }
        }

        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (dataModels.FlagDeviceOpened)
            {
                // The path is only set by BtnOpenHex_Click, so null means no file has been chosen
                // yet.
                if (dataModels.HexFilePath == null)
                {
                    dataModels.StatusMsg = (string)FindResource("MsgPathError");
                    return;
                }
                if (dataModels.CurrentDeviceType == "Serial_Port")
                {
                    // Contains matches .hex anywhere in the lower-cased path, e.g. a path ending
                    // in .hex.bak also passes.
                    if (!dataModels.HexFilePath.ToLower().Contains(".hex"))
                    {
                        dataModels.StatusMsg = (string)FindResource("MsgFileFormatError");
                        return;
                    }
                    SerialPortA1 sp = new SerialPortA1();
                    sp.msTimeOutCount = dataModels.UpdateTimeOutLimit;
                    // The serial protocol receives the file as text lines, while the CAN protocol
                    // receives a binary image.
                    sp.Data = hexFileHelper.ConvertHexFileToLines(dataModels.HexFilePath);
                    updateThread = new Thread(sp.UpdateProcess);
                    // A background thread does not keep the process alive; the worker reports
                    // status and progress through dataModels.
                    updateThread.IsBackground = true;
                    updateThread.Start();
                    dataModels.FlagUpdating = true;
                }
                else if (dataModels.CurrentDeviceType == "CAN")
                {

                    if (!dataModels.HexFilePath.ToLower().Contains(".hex"))
                    {
                        dataModels.StatusMsg = (string)FindResource("MsgFileFormatError");
                        return;
                    }
                    // StartAddress and BinData are read only when the conversion reports success.
                    if (hexFileHelper.ConvertHexToBin(dataModels.HexFilePath, false))
                    {
                        // Images whose start address is below 0x8003000 are rejected and the
                        // progress bar is reset.
                        if (hexFileHelper.StartAddress < 0x8003000)
                        {
                            dataModels.StatusMsg = (string)FindResource("MsgFileFormatError");
                            dataModels.UpdatePercentageValue = 0;
                            return;
                        }
                        CanUpdateMain canUpdate = new CanUpdateMain();
                        canUpdate.msTimeOutCount = dataModels.UpdateTimeOutLimit;
                        canUpdate.Data = hexFileHelper.BinData;
                        canUpdate.CanRxID = (uint)dataModels.UpdateRxID;
                        canUpdate.CanTxID = (uint)dataModels.UpdateTxID;
                        // One IsExtendId setting drives both directions, so receive and transmit
                        // IDs are always both standard or both extended.
                        canUpdate.IsCanRxExtend = dataModels.IsExtendId;
                        canUpdate.IsCanTxExtend = dataModels.IsExtendId;
                        updateThread = new Thread(canUpdate.UpdateProcess);
                        updateThread.IsBackground = true;
                        updateThread.Start();
                        dataModels.FlagUpdating = true;
                    }
                    else
                    {
                        dataModels.StatusMsg = (string)FindResource("MsgFileFormatError");
                    }
                }
                // Reached after a started update and after a failed CAN conversion alike, so the
                // progress bar always restarts from 0.
                dataModels.UpdatePercentageValue = 0;
            }
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            dataModels.FlagDeviceOpened = false;
            // Ends the process at once, including any running update thread; FlagDeviceOpened is
            // cleared first, which also breaks the protocol loop condition.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
