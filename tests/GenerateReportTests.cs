using System.Text.RegularExpressions;
using JaltaVia.Example;
using NationalInstruments.TestStand.Interop.API;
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

        /// <summary>
        /// Call X runs Sub in thread 2 (AsyncMode, AsyncId 2); T1 and T2 are reported from that
        /// thread, then X's final result, the thread-complete result and the Wait step W.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NewThreadResultsAppearUnderTheWaitStep(bool conserveMemory)
        {
            E.Generator.SetReportSnippet(ReportLocation.BeforeSequenceResultsStart, "<list>");
            NewUUT(conserveMemory);
            Main(provisional: true);
            Generate();
            InThread2(Call(2, "X", MainId, provisional: true, "Running"));
            Generate();
            E.Context.Thread.Id = 2;
            Step(3, "T1", 2);
            Step(4, "T2", 2);
            Generate();
            E.Context.Thread.Id = ThreadId;
            InThread2(Call(2, "X", MainId, provisional: false));
            Generate();
            E.Context.Thread.Id = 2;
            PropertyObject threadComplete = Engine.NewResult(null, 2);
            threadComplete.SetValBoolean("TS.ThreadComplete", 0, true);
            threadComplete.SetValBoolean("AsyncMode", 0, true);
            E.Add(null, threadComplete, 0, null);
            Generate();
            E.Context.Thread.Id = ThreadId;
            Step wait = Engine.NewStep("W", "NI_Wait");
            E.Add(wait, InThread2(Engine.AddSequenceCall(Engine.NewResult(wait, 5), "Sub")), MainId, Engine.NewSection("W", "", "", ("(Sub)", "(/Sub)")));
            Generate();

            Assert.Contains("W</table><bq>(Sub)<list><table>T1</step><step 1>T2</step></table></list>(/Sub)</bq>", ReadShared(TempPath));
        }

        private static PropertyObject InThread2(PropertyObject result)
        {
            result.SetValBoolean("AsyncMode", 0, true);
            result.SetValNumber("AsyncId", 0, 2);
            return result;
        }
    }
}
