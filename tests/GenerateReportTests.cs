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
    }
}
