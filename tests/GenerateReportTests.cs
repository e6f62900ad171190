/*
 * xUnit tests that drive OTFRptGenerator through an Engine in the order the engine uses. A UUT is
 * started, the provisional MainSequence result is reported, batches of results are added with a
 * report update after each, and the file text or saved report is then compared against expected
 * markup built from short snippets. The cases cover plain steps, a provisional result replaced in
 * place by its final one, a sequence call begun and ended in one batch, post-action results, block
 * levels, the conserve-memory mode, and results from a second thread shown under a Wait step.
 */
using System.Text.RegularExpressions;
using JaltaVia.Example;
using NationalInstruments.TestStand.Interop.API;
using Xunit;

namespace JaltaVia.Tests
{
    public class GenerateReportTests : ReportTestBase
    {
        [Fact]
        public void WritesStepsBetweenTheSnippetsAndReturnsTheSameText()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            Step(2, "A", MainId);
            Step(3, "B", MainId);
            Main(provisional: false);
            Generate();

            string text = ReadShared(TempPath);
            // The whole file text, including the CRLF line ends that follow the header and footer.
            Assert.Equal("<html>\r\n[header]\r\n<bq>(Main)<list 1><table>A</step><step 1>B</step></table></list>(/Main)</bq>[footer]\r\n</html>\r\n", text);
            // The section tree the generator leaves in MainSection must hold exactly the text
            // written to the file.
            Assert.Equal(text, E.MainSection.GetAllText());
        }

        [Fact]
        public void FinalResultReplacesItsProvisionalTextInPlace()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            Step(2, "A", MainId);
            // Call id 3 is reported provisionally with status "Running", and step 4 is its child.
            Call(3, "D", MainId, provisional: true, "Running");
            Step(4, "D1", 3);
            Generate();
            string provisional = ReadShared(TempPath);
            // Same id 3, now final, with a different status. Only that text and the call's step
            // count may change in the file.
            Call(3, "D", MainId, provisional: false, "Passed after retry");
            Generate();

            // The call's sequence header is written again too, with its step count.
            Assert.Equal(provisional.Replace("D:Running", "D:Passed after retry").Replace("(Sub)<list -1>", "(Sub)<list 0>"), ReadShared(TempPath));
        }

        [Fact]
        public void SequenceCallStartedAndEndedInOneBatchHoldsItsSteps()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            Call(2, "D", MainId, provisional: true, "Running");
            Step(3, "D1", 2);
            // The call's provisional result, its child step and its final result all go in one
            // batch, yet D1 must still land in D's subsection.
            Call(2, "D", MainId, provisional: false);
            Main(provisional: false);
            Generate();

            string text = SaveReport(append: false);

            Assert.Contains("D:Done</table><bq>(Sub)<list 0><table>D1</step></table></list>(/Sub)</bq>", text);
        }

        [Fact]
        public void PostActionResultsAreWrittenUnderTheirStep()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            PostActionStep(2, provisional: true);
            Generate();
            // Parent 2 with callback "PostAction" places Q in the post-action subsection of step P
            // rather than after it.
            Step(3, "Q", 2, callbackName: "PostAction");
            Generate();
            PostActionStep(2, provisional: false);
            Generate();

            Assert.Contains("<table>P</table><bq>(Post)<list 0><table>Q</step></table></list>(/Post)</bq></step></list>", ReadShared(TempPath));
        }

        /// <summary>
        /// {0, 1} raises the level by one. {0, 2, 3} jumps two levels and then one more.
        /// </summary>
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
                // After each update, even mid-run, the file holds as many closing blockquotes as
                // opening ones.
                Assert.Equal(Regex.Matches(text, "<bq>").Count, Regex.Matches(text, "</bq>").Count);
            }
            Step(9, "Last", MainId);
            Generate();

            // The last step must follow one or more closing blockquotes, back at the outer table.
            Assert.Matches("S" + (levels.Length - 1) + "</step></table>(</bq>)+<table>Last</step></table></list>", ReadShared(TempPath));
        }

        [Fact]
        public void ConserveMemoryStillWritesEveryResult()
        {
            NewUUT(conserveMemory: true);
            Main(provisional: true);
            Generate();
            Step(2, "A", MainId);
            Call(3, "D", MainId, provisional: true);
            Generate();
            Step(4, "D1", 3);
            Generate();
            Step(5, "D2", 3);
            Call(3, "D", MainId, provisional: false);
            Generate();
            Step(6, "B", MainId);
            Main(provisional: false);
            Generate();

            // In this mode the step count in the list snippet is matched as any number rather than
            // a fixed one.
            Assert.Matches(@"<table>A</step><step 1>D:Done</table><bq>\(Sub\)<list \d+><table>D1</step><step 1>D2</step></table></list>\(/Sub\)</bq></step><table>B</step></table></list>", ReadShared(TempPath));
        }

        /// <summary>
        /// Call X runs Sub in thread 2 (AsyncMode, AsyncId 2); T1 and the call T2 are reported from
        /// that thread, T2 still running at the next update, then X's final result, the
        /// thread-complete result and the Wait step W.
        /// </summary>
        [Theory]
        [InlineData(false, "<list>")]
        [InlineData(true, "<list>")]
        [InlineData(true, "<list <NumSteps>>")]
        public void NewThreadResultsAppearUnderTheWaitStep(bool conserveMemory, string sequenceResultsStart)
        {
            // Set before NewUUT, so it applies to this UUT's report.
            E.Generator.SetReportSnippet(ReportLocation.BeforeSequenceResultsStart, sequenceResultsStart);
            NewUUT(conserveMemory);
            Main(provisional: true);
            Generate();
            InThread2(Call(2, "X", MainId, provisional: true, "Running"));
            Generate();
            // Results added while the id is 2 are reported as coming from the second thread.
            E.Context.Thread.Id = 2;
            Step(3, "T1", 2);
            Call(4, "T2", 2, provisional: true);
            Generate();
            Call(4, "T2", 2, provisional: false);
            Generate();
            E.Context.Thread.Id = ThreadId;
            InThread2(Call(2, "X", MainId, provisional: false));
            Generate();
            E.Context.Thread.Id = 2;
            PropertyObject threadComplete = Engine.NewResult(null, 2);
            threadComplete.SetValBoolean("TS.ThreadComplete", 0, true);
            threadComplete.SetValBoolean("AsyncMode", 0, true);
            // The thread-complete result has no step or section, and parent 0.
            E.Add(null, threadComplete, 0, null);
            Generate();
            E.Context.Thread.Id = ThreadId;
            Step wait = Engine.NewStep("W", "NI_Wait");
            ReportSection waitSection = Engine.NewSection("W", "", "");
            // The Wait step's result names Sub as its called sequence and carries the second
            // thread's AsyncId.
            E.Add(wait, InThread2(Engine.AddSequenceCall(Engine.NewResult(wait, 5), "Sub")), MainId, waitSection);
            int[] mask = new int[0];
            E.Generator.GetChildResultsMask(E.PendingResults(), ref mask, ref E.ErrorMessage, ref E.ErrorCode, ref E.ErrorOccurred);
            // Only the subsequence flag (1) is expected, not the post-action one.
            Assert.Equal((int)ReportSectionReportOptions.ReportOptionSubsequenceHasNewResults, mask[0]);
            // The engine gives W a subsection for its sequence's results only when the mask flags it.
            if (mask[0] != 0)
            {
                waitSection.ReportSubsections.Insert(-1, "(Sub)", "", "(/Sub)");
            }
            Generate();

            // T1, taken from memory while T2 still ran, is counted once in the step count.
            Assert.Contains("W</table><bq>(Sub)" + sequenceResultsStart.Replace("<NumSteps>", "1") + "<table>T1</step><step 1>T2:Done</table><bq>(Sub)(/Sub)</bq></step>",
                ReadShared(TempPath));
        }

        /// <summary>
        /// Marks a result as asynchronous with AsyncId 2 and returns the same object, so calls can
        /// be wrapped inline.
        /// </summary>
        private static PropertyObject InThread2(PropertyObject result)
        {
            result.SetValBoolean("AsyncMode", 0, true);
            result.SetValNumber("AsyncId", 0, 2);
            return result;
        }
    }
}
