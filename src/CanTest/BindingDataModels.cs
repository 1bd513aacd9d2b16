/*
 * Holds the view-model state that the WPF pages bind to: device selection, serial and CAN link
 * settings, firmware-update settings, send options and the CAN frame list. Every setter stores the
 * new value and then calls RaisePropertyChanged with the property's name. No setter compares old
 * and new values, so each assignment notifies bindings even when the value is unchanged. The
 * constructor fills the selection lists once, and paired index properties pick an entry by
 * position. Setting CurrentDeviceTypeIndex is the one setter with side effects: it switches the
 * config page shown in the frame and, for the serial choice, refreshes the port list and resets
 * the serial selections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using CanTest.Common;
using CanTest.CanDriver;

namespace CanTest
{
    /// <summary>
    /// RaisePropertyChanged is called with string names, and each string must match its property
    /// name exactly or bound controls will not refresh.
    /// </summary>
    public class BindingDataModels: NotificationObject
    {
        /// <summary>
        /// A plain pair of a numeric index and a type label with no change notification, so a
        /// binding reads only the values present when it binds.
        /// </summary>
        public class comboxItem
        {
            public int index { get; set; }
            public string type { get; set; }
        }

        private bool _flagDeviceOpened = false;   //开启设备标志
        private uint _currentDeviceTypeIndex = 0; //当前选中的设备类型序号
        private string _currentDeviceType;        //当前选中的设备类型
        private int _currentCanMsgListIndex;      //当前选中的Canlist控件序号
        private Uri _framePage;   //框架页面
        private string _statusMsg = null;//底部状态栏提示
        /// <summary>
        /// Starts as a frame with id 0; changing fields of this frame does not go through the
        /// SingleFrame setter, so it raises no SingleFrame notification.
        /// </summary>
        CanMsgFrame _singleFrame = new CanMsgFrame() { id = 0 };   //单条CAN帧数据

        /// <summary>
        /// An ObservableCollection, so Add, Remove and Clear reach bound list controls directly;
        /// assigning through CanMsgList is needed only to swap in a whole new collection.
        /// </summary>
        private ObservableCollection<CanMsgFrame> _canMsgList = new ObservableCollection<CanMsgFrame>();  //can数据列表


        public CanMsgFrame SingleFrame
        {
            get
            {
                return _singleFrame;
            }
            set
            {
                _singleFrame = value;
                RaisePropertyChanged("SingleFrame");
            }
        }

        public ObservableCollection<CanMsgFrame> CanMsgList
        {
            get
            {
                return _canMsgList;
            }
            set
            {
                _canMsgList = value;
                RaisePropertyChanged("CanMsgList");
            }
        }

        /// <summary>
        /// //开启设备标志
        /// </summary>
        public bool FlagDeviceOpened
        {
            get
            {
                return _flagDeviceOpened;
            }
            set
            {
                _flagDeviceOpened = value;
                RaisePropertyChanged("FlagDeviceOpened");
            }
        }

        /// <summary>
        /// //当前选中的设备类型序号
        /// </summary>
        public uint CurrentDeviceTypeIndex
        {
            get
            {
                return _currentDeviceTypeIndex;
            }
            // The index is stored before the switch runs, and the change notification is raised
            // last, after FramePage and the serial selections are already updated.
            set
            {
                _currentDeviceTypeIndex = value;
                 // Only 0 and 1 have side effects; any other index just stores the value and
                 // notifies, and FramePage keeps its previous page.
                 switch (_currentDeviceTypeIndex)
                 {
                     // Index 0 selects the serial setup page and then rebuilds the port list from
                     // the ports the system reports at this moment.
                     case 0: FramePage = new Uri("DeviceConfigSerial.xaml", UriKind.Relative);
                        // SerialPortName is an ObservableCollection, so each Clear and Add reaches
                        // bound combo boxes as it happens; assigning 0 again rebuilds the list
                        // again because the setter has no equality check.
                        SerialPortName.Clear();
                        string[] portNames = SerialPort.GetPortNames();
                         foreach (string str in portNames)
                            SerialPortName.Add(str);
                        // The first port is selected even when no port was found, and baud index 3
                        // is 9600 in the SerialBaudRate order built by the constructor.
                        CurrentSerialPortIndex = 0;
                        CurrentSerialBaudRateIndex = 3; break;
                     // Index 1 only swaps the frame to the CAN setup page; the CAN index, channel
                     // and baud lists are not touched here.
                     case 1: FramePage = new Uri("DeviceConfigCan.xaml", UriKind.Relative); break;
                 }
                 RaisePropertyChanged("CurrentDeviceTypeIndex");
            }
        }
        /// <summary>
        /// //当前选中的设备类型
        /// </summary>
        public string CurrentDeviceType
        {
            get
            {
                return _currentDeviceType;
            }
            set
            {
                _currentDeviceType = value;
                RaisePropertyChanged("CurrentDeviceType");
            }
        }

        /// <summary>
        /// A plain List: adding or removing items after a control has bound to it is not reported,
        /// and only assigning a new list raises a change. The same holds for DeviceIndex,
        /// DeviceChannel, DeviceBaudRate, SerialBaudRate, SerialParity and MCU.
        /// </summary>
        private List<string> _deviceType = new List<string>();
        public List<string> DeviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                _deviceType = value;
                RaisePropertyChanged("DeviceType");
            }
        }

        /// <summary>
        /// //当前选中的Canlist控件序号
        /// </summary>
        public int CurrentCanMsgListIndex
        {
            get
            {
                return _currentCanMsgListIndex;
            }
            set
            {
                _currentCanMsgListIndex = value;
                RaisePropertyChanged("CurrentCanMsgListIndex");
            }
        }

        //页面路由
        public Uri FramePage
        {
            get
            {
                return _framePage;
            }
            // Holds a relative URI such as "DeviceConfigSerial.xaml"; the constructor never sets
            // it, so it stays null until CurrentDeviceTypeIndex is first assigned 0 or 1.
            set
            {
                _framePage = value;
                RaisePropertyChanged("FramePage");
            }
        }
        //底部状态栏
        public string StatusMsg
        {
            get
            {
                return _statusMsg;
            }
            set
            {
                _statusMsg = value;
                RaisePropertyChanged("StatusMsg");
            }
        }


        private uint _currentDeviceIndex; //当前选中的设备序号
        /// <summary>
        /// //当前选中的设备序号
        /// </summary>
        public uint CurrentDeviceIndex
        {
            get
            {
                return _currentDeviceIndex;
            }
            set
            {
                _currentDeviceIndex = value;
                RaisePropertyChanged("CurrentDeviceIndex");
            }
        }

        private List<uint> _deviceIndex = new List<uint>();
        public List<uint> DeviceIndex
        {
            get
            {
                return _deviceIndex;
            }
            set
            {
                _deviceIndex = value;
                RaisePropertyChanged("DeviceIndex");
            }
        }

        //升级上位机发送的CAN报文ID
        private uint _updateTxID;
        public uint UpdateTxID
        {
            get
            {
                return _updateTxID;
            }
            set
            {
                _updateTxID = value;
                RaisePropertyChanged("UpdateTxID");
            }
        }
        //升级目标机(远程主动端)发送的CAN报文ID
        private uint _updateRxID;
        public uint UpdateRxID
        {
            get
            {
                return _updateRxID;
            }
            set
            {
                _updateRxID = value;
                RaisePropertyChanged("UpdateRxID");
            }
        }

        //升级的标志ID是不是扩展ID
        private bool _isExtendId;
        public bool IsExtendId
        {
            get
            {
                return _isExtendId;
            }
            // CAN identifiers are 11-bit when standard (up to 0x7FF) and 29-bit when extended (up
            // to 0x1FFFFFFF). Both fit in uint and no range check is made here, so this flag must
            // agree with the values stored in UpdateTxID and UpdateRxID.
            set
            {
                _isExtendId = value;
                RaisePropertyChanged("IsExtendId");
            }
        }
        private uint _currentDeviceChannel;//当前选中的设备通道序号
        public uint CurrentDeviceChannel
        {
            get
            {
                return _currentDeviceChannel;
            }
            set
            {
                _currentDeviceChannel = value;
                RaisePropertyChanged("CurrentDeviceChannel");
            }
        }

        private List<uint> _deviceChannel = new List<uint>();
        public List<uint> DeviceChannel
        {
            get
            {
                return _deviceChannel;
            }
            set
            {
                _deviceChannel = value;
                RaisePropertyChanged("DeviceChannel");
            }
        }

        /// <summary>
        /// Holds the rate value itself, stored apart from CurrentDeviceBaudRateIndex; no setter in
        /// this class updates one from the other.
        /// </summary>
        private CanBaudRateType _currentDeviceBaudRate;
        public CanBaudRateType CurrentDeviceBaudRate
        {
            get
            {
                return _currentDeviceBaudRate;
            }
            set
            {
                _currentDeviceBaudRate = value;
                RaisePropertyChanged("CurrentDeviceBaudRate");
            }
        }
        
        /// <summary>
        /// A position in DeviceBaudRate, so with the constructor's seven entries the valid values
        /// are 0 to 6.
        /// </summary>
        private uint _currentDeviceBaudRateIndex;//当前选中的CAN波特率序号
        public uint CurrentDeviceBaudRateIndex
        {
            get
            {
                return _currentDeviceBaudRateIndex;
            }
            set
            {
                _currentDeviceBaudRateIndex = value;
                RaisePropertyChanged("CurrentDeviceBaudRateIndex");
            }
        }

        private List<CanBaudRateType> _deviceBaudRate = new List<CanBaudRateType>();
        public List<CanBaudRateType> DeviceBaudRate
        {
            get
            {
                return _deviceBaudRate;
            }
            set
            {
                _deviceBaudRate = value;
                RaisePropertyChanged("DeviceBaudRate");
            }
        }

        private uint _currentDeviceWorkMode;//当前选中的设备工作模式序号  0：正常模式 1：仅接受模式
        public uint CurrentDeviceWorkMode
        {
            get
            {
                return _currentDeviceWorkMode;
            }
            set
            {
                _currentDeviceWorkMode = value;
                RaisePropertyChanged("CurrentDeviceWorkMode");
            }
        }

        /// <summary>
        /// The port refresh in CurrentDeviceTypeIndex resets only CurrentSerialPortIndex, so this
        /// name is not changed by it.
        /// </summary>
        private string _currentSerialPortName;
        public string CurrentSerialPortName
        {
            get
            {
                return _currentSerialPortName;
            }
            set
            {
                _currentSerialPortName = value;
                RaisePropertyChanged("CurrentSerialPortName");
            }
        }
        /// <summary>
        /// A position in SerialPortName; it is set to 0 after each refresh even when the list is
        /// empty, so readers must check the list length before indexing with it.
        /// </summary>
        private int _currentSerialPortIndex; //当前选中的串口序号
        /// <summary>
        /// //当前选中的串口序号
        /// </summary>
        public int CurrentSerialPortIndex
        {
            get
            {
                return _currentSerialPortIndex;
            }
            set
            {
                _currentSerialPortIndex = value;
                RaisePropertyChanged("CurrentSerialPortIndex");
            }
        }
        private ObservableCollection<string> _serialPortName = new ObservableCollection<string>();
        public ObservableCollection<string> SerialPortName
        {
            get
            {
                return _serialPortName;
            }
            set
            {
                _serialPortName = value;
                RaisePropertyChanged("SerialPortName");
            }
        }

        /// <summary>
        /// Holds a baud value kept apart from CurrentSerialBaudRateIndex; for example, index 7
        /// corresponds to 115200 in SerialBaudRate, but this class never copies that value here.
        /// </summary>
        private int _currentSerialBaudRate;//当前选中的波特率
        /// <summary>
        /// //当前选中的波特率
        /// </summary>
        public int CurrentSerialBaudRate
        {
            get
            {
                return _currentSerialBaudRate;
            }
            set
            {
                _currentSerialBaudRate = value;
                RaisePropertyChanged("CurrentSerialBaudRate");
            }
        }
        /// <summary>
        /// A position in SerialBaudRate, valid from 0 to 7. The constructor, the device type 0
        /// branch and the serial page's constructor each reset it to 3, which is 9600.
        /// </summary>
        private uint _currentSerialBaudRateIndex;//当前选中的波特率序号
        /// <summary>
        /// //当前选中的波特率序号
        /// </summary>
        public uint CurrentSerialBaudRateIndex
        {
            get
            {
                return _currentSerialBaudRateIndex;
            }
            set
            {
                _currentSerialBaudRateIndex = value;
                RaisePropertyChanged("CurrentSerialBaudRateIndex");
            }
        }
        private List<int> _serialBaudRate = new List<int>();
        public List<int> SerialBaudRate
        {
            get
            {
                return _serialBaudRate;
            }
            set
            {
                _serialBaudRate = value;
                RaisePropertyChanged("SerialBaudRate");
            }
        }
        private Parity _currentSerialParity;//当前选中的校验位
        /// <summary>
        /// //当前选中的校验位
        /// </summary>
        public Parity CurrentSerialParity
        {
            get
            {
                return _currentSerialParity;
            }
            set
            {
                _currentSerialParity = value;
                RaisePropertyChanged("CurrentSerialParity");
            }
        }
        /// <summary>
        /// A position in SerialParity that this class never sets, so it starts at 0, which is
        /// Parity.None in the constructor's order.
        /// </summary>
        private uint _currentSerialParityIndex;//当前选中的校验位序号
        /// <summary>
        /// //当前选中的校验位序号
        /// </summary>
        public uint CurrentSerialParityIndex
        {
            get
            {
                return _currentSerialParityIndex;
            }
            set
            {
                _currentSerialParityIndex = value;
                RaisePropertyChanged("CurrentSerialParityIndex");
            }
        }
        private List<Parity> _serialParity = new List<Parity>();
        public List<Parity> SerialParity
        {
            get
            {
                return _serialParity;
            }
            set
            {
                _serialParity = value;
                RaisePropertyChanged("SerialParity");
            }
        }

        private string _currentMCU;//当前选中的单片机型号
        public string CurrentMCU
        {
            get
            {
                return _currentMCU;
            }
            set
            {
                _currentMCU = value;
                RaisePropertyChanged("CurrentMCU");
            }
        }

        /// <summary>
        /// The constructor adds nothing to MCU or DeviceType, so both start empty.
        /// </summary>
        private List<string> _mcu = new List<string>();
        /// <summary>
        /// 支持的设备型号
        /// </summary>
        public List<string> MCU
        {
            get
            {
                return _mcu;
            }
            set
            {
                _mcu = value;
                RaisePropertyChanged("MCU");
            }
        }

        private string _hexFilePath;
        /// <summary>
        /// 选择的升级文件路径
        /// </summary>
        public string HexFilePath
        {
            get
            {
                return _hexFilePath;
            }
            set
            {
                _hexFilePath = value;
                RaisePropertyChanged("HexFilePath");
            }
        }

        /// <summary>
        /// 升级超时
        /// </summary>
        private int _updateTimeOutLimit;
        /// <summary>
        /// 升级超时限制
        /// </summary>
        public int UpdateTimeOutLimit
        {
            get
            {
                return _updateTimeOutLimit;
            }
            set
            {
                _updateTimeOutLimit = value;
                RaisePropertyChanged("UpdateTimeOutLimit");
            }
        }

        /// <summary>
        /// 升级状态提示值
        /// </summary>
        private double _updatePercentageValue;
        /// <summary>
        /// 升级的百分比值  
        /// </summary>
        public double UpdatePercentageValue
        {
            get
            {
                return _updatePercentageValue;
            }
            set
            {
                _updatePercentageValue = value;
                RaisePropertyChanged("UpdatePercentageValue");
            }
        }

        private bool _flagCanBusy = false;//CAN设备正忙标志

        public bool FlagCanBusy
        {
            get
            {
                return _flagCanBusy;
            }
            set
            {
                _flagCanBusy = value;
                RaisePropertyChanged("FlagCanBusy");
            }
        }

        private bool _flagUpdating = false;//正在升级标志
        /// <summary>
        /// 正在升级标志
        /// </summary>
        public bool FlagUpdating
        {
            get
            {
                return _flagUpdating;
            }
            set
            {
                _flagUpdating = value;
                RaisePropertyChanged("FlagUpdating");
            }
        }

        /// <summary>
        /// FlagSendSingle and FlagSendMulti are independent booleans; nothing in this class clears
        /// one when the other is set.
        /// </summary>
        private bool _flagSendSingle=false;//发送单条数据标志
        /// <summary>
        /// 发送一条数据标志
        /// </summary>
        public bool FlagSendSingle
        {
            get
            {
                return _flagSendSingle;
            }
            set
            {
                _flagSendSingle = value;
                RaisePropertyChanged("FlagSendSingle");
            }
        }
        private bool _flagSendMulti=false;//发送多条数据标志
        /// <summary>
        /// 发送多条数据标志
        /// </summary>
        public bool FlagSendMulti
        {
            get
            {
                return _flagSendMulti;
            }
            set
            {
                _flagSendMulti = value;
                RaisePropertyChanged("FlagSendMulti");
            }
        }

        private bool _flagIncreaseId=false;  //发送多条数据时递增标志
        public bool FlagIncreaseId
        {
            get
            {
                return _flagIncreaseId;
            }
            set
            {
                _flagIncreaseId = value;
                RaisePropertyChanged("FlagIncreaseId");
            }
        }

        private int _sendInterval = 0; //发送间隔ms
        /// <summary>
        /// 发送间隔
        /// </summary>
        public int SendInterval
        {
            get
            {
                return _sendInterval;
            }
            set
            {
                _sendInterval = value;
                RaisePropertyChanged("SendInterval");
            }
        }

        private int _msgCountToSend; //多条发送时，发送条数
        /// <summary>
        /// 多条发送帧数上限
        /// </summary>
        public int MsgCountToSend
        {
            get
            {
                return _msgCountToSend;
            }
            set
            {
                _msgCountToSend = value;
                RaisePropertyChanged("MsgCountToSend");
            }
        }

        //语言切换标志

        private bool _changeLanguage;

        public bool ChangeLanguage
        {
            get
            {
                return _changeLanguage;
            }
            set
            {
                _changeLanguage = value;
                RaisePropertyChanged("ChangeLanguage");
            }
        }

        /// <summary>
        /// The constructor fills the fixed selection lists before setting their indexes, so each
        /// default index points at an existing entry. It does not set CurrentDeviceTypeIndex, so
        /// SerialPortName stays empty until that property is assigned.
        /// </summary>
        public BindingDataModels()
        {
            // The order matters because index properties select by position. Inserting a rate in
            // the middle would shift what every stored index means, including the hard-coded 3
            // used for 9600.
            SerialBaudRate.Add(1200);
            SerialBaudRate.Add(2400);
            SerialBaudRate.Add(4800);
            SerialBaudRate.Add(9600);
            SerialBaudRate.Add(19200);
            SerialBaudRate.Add(38400);
            SerialBaudRate.Add(57600);
            SerialBaudRate.Add(115200);

            // This order gives index 0 None, 1 Odd, 2 Even, 3 Mark and 4 Space, the same numbering
            // as the System.IO.Ports.Parity values.
            SerialParity.Add(Parity.None);
            SerialParity.Add(Parity.Odd);
            SerialParity.Add(Parity.Even);
            SerialParity.Add(Parity.Mark);
            SerialParity.Add(Parity.Space);

            CurrentSerialBaudRateIndex = 3;

            // This order makes index 0 CAN50K, 3 CAN250K and 6 CAN1000K.
            DeviceBaudRate.Add(CanBaudRateType.CAN50K);
            DeviceBaudRate.Add(CanBaudRateType.CAN100K);
            DeviceBaudRate.Add(CanBaudRateType.CAN125K);
            DeviceBaudRate.Add(CanBaudRateType.CAN250K);
            DeviceBaudRate.Add(CanBaudRateType.CAN500K);
            DeviceBaudRate.Add(CanBaudRateType.CAN800K);
            DeviceBaudRate.Add(CanBaudRateType.CAN1000K);

            CurrentDeviceBaudRateIndex = 3;  //默认选择波特率250kbps

            // Assigning null explicitly still raises a StatusMsg change through the setter.
            StatusMsg = null;
        }
    }
}
