using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Test classes run one after another: libgdiplus and the Mono runtime under it are not safe to
// drive from several test threads at once, and SearchMatchCache counts its hits in plain statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoFen.Tests
{
    public class OcrTests
    {
        [Fact]
        public void SelfTestRecognisesTheDrawnImage()
        {
            var report = Path.GetTempFileName();
            try
            {
                Assert.Equal(0, LocalOcr.Test(report));
                Assert.DoesNotContain("FAIL", File.ReadAllText(report));
            }
            finally { File.Delete(report); }
        }

        [Fact]
        public async Task AnEmptyImageIsRefusedBeforeRecognition()
        {
            var refused = await Assert.ThrowsAsync<ArgumentException>(() => LocalOcr.RecognizeDetailed(new byte[0], CancellationToken.None));
            Assert.Equal("请选择图片。", refused.Message);
        }
    }
}
