using System.IO;
using Xunit;

namespace JaltaVia.Tests
{
    public class SaveReportTests : ReportTestBase
    {
        [Fact]
        public void NewReportIsMovedIntoPlaceWithEveryResult()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            Step(2, "A", MainId);
            Generate();
            Main(provisional: false);
            Generate();

            string text = SaveReport(append: false);

            Assert.Equal("<html>\r\n[header]\r\n<bq>(Main)<list 0><table>A</step></table></list>(/Main)</bq>[footer]\r\n</html>\r\n", text);
            Assert.Equal(ReportPath, E.Context.Report.Location);
            Assert.False(File.Exists(TempPath));
        }
    }
}
