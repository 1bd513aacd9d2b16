/*
 * Stand-in for the CAN adapters' drivers (PEAK's PCAN-Basic and TOSUN's TSMaster, devices driven
 * by their makers' DLLs, which can't be had here). It is not those drivers and no bus stands
 * behind it: a channel opens at any bit rate, written frames go nowhere and no frame is ever
 * read, so no update is ever answered. Compiled into CanTest from stubs/.
 */
namespace PCAN_TSMaster
{
    public class CanAdapter
    {
        private bool opened;

        public bool Open(uint channel, uint bitRate)
        {
            opened = bitRate > 0;
            return opened;
        }

        public bool Write(uint id, bool isExtend, byte[] data)
        {
            return opened;
        }

        public bool Read(out uint id, out bool isExtend, out byte[] data)
        {
            id = 0;
            isExtend = false;
            data = null;
            return false;
        }

        public void Close()
        {
            opened = false;
        }
    }
}
