/*
 * Checks the CRC-32 and padding helpers of CanUpdateBase against known results.
 */
using System.Linq;
using System.Text;
using CanTest.UpdateProtocol;
using Xunit;

namespace CanTest.Tests
{
    public class CanUpdateBaseTests
    {
        [Fact]
        public void Crc32GivesTheStandardCheckValue()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");

            // The caller supplies the 0xFFFFFFFF start value and the final inversion; "123456789"
            // must then give the standard CRC-32 check value.
            uint crc = new CanUpdateBase().GetCRC32Value(data, 0, (uint)data.Length, 0xFFFFFFFF) ^ 0xFFFFFFFF;

            Assert.Equal(0xCBF43926u, crc);
        }

        [Fact]
        public void PaddingFillsWith0xFFToAWholeMultiple()
        {
            byte[] data = Enumerable.Repeat((byte)1, 100).ToArray();

            // 100 bytes round up to 128, the next multiple of 64, so 28 bytes of 0xFF follow the
            // data.
            byte[] padded = new CanUpdateBase().PadDataToFixedLength(data, 64);

            Assert.Equal(data.Concat(Enumerable.Repeat((byte)0xFF, 28)), padded);
        }
    }
}
