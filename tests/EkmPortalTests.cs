using Melmedex.Rsm.EkmPortal;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class EkmPortalTests
    {
        [Fact]
        public void JobSpaceCreationDataOffWindowsHasNoUncAliases()
        {
            IJobSpaceCreationData data = JobSpaceCreationData.CreateFrom("/tmp/job1", "marker-guid", "Job 1");
            Assert.Equal("/tmp/job1", data.ClientDirectory);
            Assert.Equal("marker-guid", data.MarkerName);
            Assert.Equal("Job 1", data.JobName);
            Assert.NotNull(data.AssociatedUncPathsForClientDirectory);
            Assert.Empty(data.AssociatedUncPathsForClientDirectory);
        }
    }
}
