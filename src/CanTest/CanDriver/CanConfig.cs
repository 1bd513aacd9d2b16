namespace CanTest.CanDriver
{
    /// <summary>
    /// CAN bit rates; each value is the rate in kbit/s.
    /// </summary>
    public enum CanBaudRateType
    {
        CAN50K = 50,
        CAN100K = 100,
        CAN125K = 125,
        CAN250K = 250,
        CAN500K = 500,
        CAN800K = 800,
        CAN1000K = 1000
    }

    public enum CanWorkMode
    {
        Normal
    }

    public enum CanFilterType
    {
        All
    }

    /// <summary>
    /// The adapter kinds that CanHelper can open; NONE when none is open.
    /// </summary>
    public enum CanDevType
    {
        NONE,
        PCAN,
        TSMaster
    }

    public class CanConfig
    {
        public CanBaudRateType CanBaud { get; set; }
        public CanWorkMode Mode { get; set; }
        public CanFilterType Filter { get; set; }
    }
}
