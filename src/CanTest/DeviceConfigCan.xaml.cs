using System.Windows.Controls;

namespace CanTest
{
    /// <summary>
    /// DeviceConfigCan.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceConfigCan : Page
    {
        public DeviceConfigCan()
        {
            InitializeComponent();
            // Like the serial page, this page binds to the one shared model.
            DataContext = CanTest.MainWindow.dataModels;
        }
    }
}
