/*
 * Wraps one SerialPort whose DataReceived handler, hooked once in the constructor, copies every
 * byte that arrives into DataBuffer; readers take bytes from there by index and PopFront.
 * DataBuffer holds 4096 bytes, and past that the oldest are dropped.
 */
using System.IO.Ports;
using CanTest.Common;

namespace CanTest.SerialPortDriver
{
    /// <summary>
    /// Opens and closes the serial port; the bytes it receives are queued in order in DataBuffer.
    /// </summary>
    public class SerialPortHelper
    {
        public SerialPort sPort = new SerialPort();
        public RingBuffer<byte> DataBuffer { get; } = new RingBuffer<byte>(4096);

        public SerialPortHelper()
        {
            sPort.DataReceived += SPort_DataReceived;
        }

        public bool SerialInit(string portName, int baudRate, Parity parity)
        {
            try
            {
                // PortName can't be set while the port is open, so an open port is closed before
                // it is reconfigured.
                if (sPort.IsOpen)
                    sPort.Close();
                sPort.PortName = portName;
                sPort.BaudRate = baudRate;
                sPort.Parity = parity;
                sPort.Open();
                DataBuffer.Clear();
                return true;
            }
            catch
            {
                // Any failure, such as an unknown or busy port name, gives false.
                return false;
            }
        }

        public void SerialClose()
        {
            if (sPort.IsOpen)
                sPort.Close();
        }

        private void SPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] received = new byte[sPort.BytesToRead];
            // Read can return fewer bytes than asked for, so only count of them are queued.
            int count = sPort.Read(received, 0, received.Length);
            for (int i = 0; i < count; i++)
                DataBuffer.PushBack(received[i]);
        }
    }
}
