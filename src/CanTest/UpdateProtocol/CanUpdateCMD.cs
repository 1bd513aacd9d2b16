/*
 * Holds one CAN frame template: its ID, frame type and data bytes.
 */
using System;

namespace CanTest.UpdateProtocol
{
    public class CanUpdateCMD
    {
        public UInt32 CanId { get; set; }
        public bool IsExtend { get; set; }
        public byte[] Data { get; set; }
    }
}
