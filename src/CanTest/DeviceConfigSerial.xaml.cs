/*
 * Shows the serial settings page, bound to the shared MainWindow.dataModels instance. Each time
 * the page is built it resets the baud selection to index 3 (9600), and it rebuilds the port list
 * whenever the port drop-down opens.
 */
using System;
using System.IO.Ports;
using System.Windows.Controls;

namespace CanTest
{
    /// <summary>
    /// deviceconfigserial.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceConfigSerial : Page
    {
        public DeviceConfigSerial()
        {
            InitializeComponent();
                DataContext = CanTest.MainWindow.dataModels;
                CanTest.MainWindow.dataModels.CurrentSerialBaudRateIndex = 3;
        }

        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            CanTest.MainWindow.dataModels.SerialPortName.Clear();
            string[] portNames = SerialPort.GetPortNames();
            foreach (string str in portNames)
            {
                CanTest.MainWindow.dataModels.SerialPortName.Add(str);
            }
            // The first entry is reselected after every refresh, even when no port is present.
            CanTest.MainWindow.dataModels.CurrentSerialPortIndex = 0;
        }
    }
}
