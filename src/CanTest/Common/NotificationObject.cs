using System.ComponentModel;

namespace CanTest.Common
{
    /// <summary>
    /// Base of the binding models: RaisePropertyChanged tells the bound controls that the named
    /// property changed.
    /// </summary>
    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
