using System.Text.RegularExpressions;
using Xunit;

namespace JaltaVia.Tests
{
    public class GenerateReportTests : ReportTestBase
    {
        [Fact]
        public void SequenceCallStartedAndEndedInOneBatchHoldsItsSteps()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            Call(2, "D", MainId, provisional: true, "Running");
            Step(3, "D1", 2);
            Call(2, "D", MainId, provisional: false);
            Main(provisional: false);
            Generate();

            string text = SaveReport(append: false);

            Assert.Contains("D:Done</table><bq>(Sub)<list 0><table>D1</step></table></list>(/Sub)</bq>", text);
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(0, 2, 3)]
        public void EveryBlockLevelOpenedIsClosed(params int[] levels)
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            for (int i = 0; i < levels.Length; i++)
            {
                Step(2 + i, "S" + i, MainId, levels[i]);
                Generate();
                string text = ReadShared(TempPath);
                Assert.Equal(Regex.Matches(text, "<bq>").Count, Regex.Matches(text, "</bq>").Count);
            }
            Step(9, "Last", MainId);
            Generate();

            Assert.Matches("S" + (levels.Length - 1) + "</step></table>(</bq>)+<table>Last</step></table></list>", ReadShared(TempPath));
        }
    }
}
