using Xunit;

namespace CanTest.Tests
{
    public class StaticMethodsTests
    {
        [Fact]
        public void SetByteWritesAWideFieldInItsOwnBits()
        {
            // 0xB6 is 1011 0110: bits 5..3 hold 6; writing 1 there gives 1000 1110.
            Assert.Equal(0x8E, StaticMethods.SetByte(1, 0xB6, 5, 3));
        }
    }
}
