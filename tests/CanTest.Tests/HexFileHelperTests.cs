/*
 * Writes small Intel HEX files to a temp file and checks the image and records that HexFileHelper
 * makes from them. xUnit builds a new instance for each test, so each test gets its own file,
 * which Dispose deletes.
 */
using System.IO;
using CanTest.MyHelperClass;
using Xunit;

namespace CanTest.Tests
{
    public class HexFileHelperTests : System.IDisposable
    {
        private readonly string path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void ImageSpansTheExtendedLinearAddressWithTheGapFilled()
        {
            // Base 0x08000000 puts four bytes at 0x0800FFFC, and base 0x08010000 puts four at
            // 0x08010004. The image therefore runs 12 bytes from 0x0800FFFC, with 0x08010000 to
            // 0x08010003 filled with 0xFF.
            File.WriteAllText(path, ":020000040800F2\n:04FFFC001122334457\n:020000040801F1\n:04000400556677883E\n:00000001FF\n");
            HexFileHelper helper = new HexFileHelper();

            Assert.True(helper.ConvertHexToBin(path, false));

            Assert.Equal(0x0800FFFCu, helper.StartAddress);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0xFF, 0xFF, 0xFF, 0xFF, 0x55, 0x66, 0x77, 0x88 }, helper.BinData);
            var lines = helper.ConvertHexFileToLines(path);
            Assert.Equal(new byte[] { 0x04, 0x00, 0x04, 0x00, 0x55, 0x66, 0x77, 0x88, 0x3E }, lines[3]);
            // Index 3 of each record is its type: two 04s, two data records (00), then the end
            // record (01).
            Assert.Equal(new byte[] { 0x04, 0x00, 0x04, 0x00, 0x01 }, new[] { lines[0][3], lines[1][3], lines[2][3], lines[3][3], lines[4][3] });
        }

        [Fact]
        public void ExtendedSegmentAddressShiftsByFourBits()
        {
            // 0x1000 shifted left by four is 0x10000, and adding offset 0x0010 gives 0x10010.
            File.WriteAllText(path, ":020000021000EC\n:02001000ABCD76\n:00000001FF\n");
            HexFileHelper helper = new HexFileHelper();

            Assert.True(helper.ConvertHexToBin(path, false));

            Assert.Equal(0x10010u, helper.StartAddress);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, helper.BinData);
        }

        /// <summary>
        /// The cases are: a wrong checksum; nine bytes counted but only eight given; non-hex
        /// digits.
        /// </summary>
        [Theory]
        [InlineData(":04FFFC001122334458")]
        [InlineData(":04FFFC0011223344")]
        [InlineData(":04FFFC00112233XX57")]
        public void BadRecordIsRefused(string record)
        {
            File.WriteAllText(path, ":020000040800F2\n" + record + "\n:00000001FF\n");

            Assert.False(new HexFileHelper().ConvertHexToBin(path, false));
        }
    }
}
