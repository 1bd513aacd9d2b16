/*
 * Finds the first adapter that opens on the given channel and bit rate, then runs a background
 * thread that reads frames from it into CanMsgFrameRxBuffer until CanDeviceClose stops it.
 * CanSendData returns false until GetCanDeviceType has opened an adapter. The filter fields are
 * shared by the caller's thread and the receive thread, so they are only read or written under
 * filterSync. A filter change affects frames read after it, not frames already in the buffer.
 */
using System.Threading;
using CanTest.Common;
using PCAN_TSMaster;

namespace CanTest.CanDriver
{
    /// <summary>
    /// Opens one CAN adapter, sends frames on it and, while it is open, collects the frames it
    /// receives into CanMsgFrameRxBuffer; while a filter is set, only frames of that ID and type
    /// are kept.
    /// </summary>
    public class CanHelper
    {
        /// <summary>
        /// One adapter a kind, tried in this order: PCAN, then TSMaster.
        /// </summary>
        private readonly CanDevType[] kinds = { CanDevType.PCAN, CanDevType.TSMaster };
        /// <summary>
        /// Entry i here pairs with kinds[i], so both arrays must keep the same length and order.
        /// </summary>
        private readonly CanAdapter[] adapters = { new CanAdapter(), new CanAdapter() };
        private readonly object filterSync = new object();
        private CanAdapter adapter;
        private Thread receiveThread;
        private bool filterEnabled;
        private uint filterId;
        private bool filterIsExtend;

        public CanDevType DeviceType { get; private set; } = CanDevType.NONE;
        public bool IsDeviceConnected { get; private set; }
        public RingBuffer<CanMsgFrame> CanMsgFrameRxBuffer { get; } = new RingBuffer<CanMsgFrame>(1000);

        public CanDevType GetCanDeviceType(CanConfig config, uint channel)
        {
            for (int i = 0; i < kinds.Length; i++)
            {
                // The enum gives the rate in kbit/s, so CAN500K becomes 500 * 1000 = 500000 bit/s.
                // When neither adapter opens, no field changes and NONE is returned.
                if (adapters[i].Open(channel, (uint)config.CanBaud * 1000))
                {
                    adapter = adapters[i];
                    DeviceType = kinds[i];
                    IsDeviceConnected = true;
                    // The buffer is emptied before the thread starts, so frames from an earlier
                    // session are not read as new ones.
                    CanMsgFrameRxBuffer.Clear();
                    receiveThread = new Thread(ReceiveLoop) { IsBackground = true };
                    receiveThread.Start();
                    return DeviceType;
                }
            }
            return CanDevType.NONE;
        }

        public void CanDeviceClose(CanDevType type)
        {
            // A close for a kind other than the open one is ignored.
            if (type == CanDevType.NONE || type != DeviceType)
                return;
            // Clearing the flag ends ReceiveLoop, and Join waits for it to finish. Only then is
            // the adapter closed and nulled. Reversing these steps would let the loop read from a
            // closed or null adapter.
            IsDeviceConnected = false;
            receiveThread.Join();
            adapter.Close();
            adapter = null;
            DeviceType = CanDevType.NONE;
        }

        public bool CanSendData(uint id, bool isExtend, byte[] data)
        {
            return adapter != null && adapter.Write(id, isExtend, data);
        }

        public void CanDeviceSetFilter(uint id, bool isExtend)
        {
            lock (filterSync)
            {
                filterId = id;
                filterIsExtend = isExtend;
                filterEnabled = true;
            }
        }

        public void CanDeviceDisableFilter()
        {
            lock (filterSync)
            {
                filterEnabled = false;
            }
        }

        private void ReceiveLoop()
        {
            while (IsDeviceConnected)
            {
                if (!adapter.Read(out uint id, out bool isExtend, out byte[] data))
                {
                    // Nothing was read; the 1 ms pause keeps the loop from spinning a core.
                    Thread.Sleep(1);
                    continue;
                }
                lock (filterSync)
                {
                    // continue leaves the lock and drops the frame. For example, with the filter
                    // set to 0x100 standard, a frame 0x100 extended is dropped.
                    if (filterEnabled && (id != filterId || isExtend != filterIsExtend))
                        continue;
                }
                // dlc is taken from the length of the bytes read.
                CanMsgFrameRxBuffer.PushBack(new CanMsgFrame() { id = id, IsExtend = isExtend, dlc = (uint)data.Length, data = data });
            }
        }
    }
}
