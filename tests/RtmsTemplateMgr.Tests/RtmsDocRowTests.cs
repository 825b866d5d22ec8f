/*
 * Checks that an RTMSDocRow's status comes from its sizes: a local size alone reads Local, equal
 * sizes read Same, and a local size of -1 reads Cloud.
 */
using Xunit;

namespace RtmsTemplateMgr.Tests
{
    public class RtmsDocRowTests
    {
        [Fact]
        public void StatusComparesTheCloudAndLocalSizes()
        {
            RTMSDocRow row = new RTMSDocRow { m_LocalSize = 10 };
            Assert.Equal("Local", row.m_Status);
            row.m_Size = 10;
            Assert.Equal("Same", row.m_Status);
            row.m_LocalSize = -1;
            Assert.Equal("Cloud", row.m_Status);
        }
    }
}
