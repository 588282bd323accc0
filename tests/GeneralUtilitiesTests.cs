using Melmedex.Rsm.GeneralUtilities.Strings;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class GeneralUtilitiesTests
    {
        [Fact]
        public void CompressorAndEncoderRoundTrip()
        {
            string text = new string('a', 500) + "xyz";
            string packed = BasicCompressor.Compress(text);
            Assert.True(packed.Length < text.Length);
            Assert.Equal(text, BasicCompressor.Decompress(packed));
            Assert.Equal("héllo", BasicEncoder.DecodeFromBase64(BasicEncoder.EncodeToBase64("héllo")));
        }
    }
}
