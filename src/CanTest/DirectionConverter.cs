/*
 * WPF value converters turn numeric CAN frame fields into display text and back: direction, frame
 * format and ID type become words, and data bytes become spaced hex. The format and type words are
 * looked up in the application resources on every call, so they follow whichever resource strings
 * are loaded at that moment.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace CanTest
{
    public class DirectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast needs a boxed uint, and any other type, even int, throws
            // InvalidCastException; 0 shows as "RX" and every other value as "TX".
            if((uint)value==0)    
                return "RX";
            else
                return "TX";
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns a boxed uint; any text other than "RX" becomes 1.
            if((string)value=="RX")
               return 0u;
           else
               return 1u;
        }
    }

    //CanMsgDataFormat

    public class canMsgFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Needs a boxed byte; 0 maps to the data-format text and any other value to the
            // remote-format text.
            if ((byte)value == 0)
                return (string)Application.Current.FindResource("canMsgDataFormat");
            else
                return (string)Application.Current.FindResource("canMsgRemoteFormat");
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compares against the resource text loaded right now, so any other string, including
            // text from a language no longer loaded, converts back to 1.
            if ((string)value == (string)Application.Current.FindResource("canMsgDataFormat"))
                return (byte)0;
            else
                return (byte)1;
        }
    }

    //CanMsgTypeConvert

    public class canMsgTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((byte)value == 0)
                return (string)Application.Current.FindResource("canMsgSTDType");
            else
                return (string)Application.Current.FindResource("canMsgEXType");
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((string)value == (string)Application.Current.FindResource("canMsgSTDType"))
                return (byte)0;
            else
                return (byte)1;
        }
    }
    //CanMsgDataConvert

    public class canDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Each byte becomes two uppercase hex digits plus a space, so {0x01, 0xAB} gives "01
            // AB ". An empty array leaves dest null, so it returns null just as a null input does.
            byte[] incomingSourceVal = (byte[])value;
            string dest = null;
            if (incomingSourceVal == null)
                return null;

            foreach (var singleByte in incomingSourceVal)
            {
                dest += singleByte.ToString("X2");
                dest += " ";
            }

            return dest;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string dataStr = (string)value;
            // StringToHex drops the spaces that Convert adds, so "01 AB " parses back to {0x01,
            // 0xAB}.
            return StaticMethods.StringToHex(dataStr);

        }
    }
}
