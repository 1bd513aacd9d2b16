namespace CanTest.CanDriver
{
    /// <summary>
    /// One CAN frame: its ID, whether the ID is extended (29 bits), its length and its bytes.
    /// </summary>
    public class CanMsgFrame
    {
        public uint id { get; set; }
        public bool IsExtend { get; set; }
        public uint dlc { get; set; }
        public byte[] data { get; set; }
    }
}
