/*
 * Tests how the generator processes results through the example Engine: how many results each pass
 * counts, which ones it skips, the critical failure stack it builds through nested calls, how it
 * checks arguments, and the child-results mask. Each test starts a UUT and feeds results to the
 * engine with the base class helpers. Each Generate call then processes the pending results and
 * rewrites the report. A result can be added as provisional and added again later as final under
 * the same id.
 */
using System;
using JaltaVia.Example;
using NationalInstruments.TestStand.Interop.API;
using Xunit;

namespace JaltaVia.Tests
{
    public class ProcessResultsTests : ReportTestBase
    {
        /// <summary>
        /// Sets TS.StepCausedSequenceFailure on the result and returns the same object, so a result
        /// can be marked failed inline where it is built.
        /// </summary>
        private static PropertyObject Failed(PropertyObject result)
        {
            result.SetValBoolean("TS.StepCausedSequenceFailure", 0, true);
            return result;
        }

        [Fact]
        public void CountsResultsAndFillsTheCriticalFailureStack()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            Step(2, "A", MainId);
            Call(3, "D", MainId, provisional: true);
            Generate();
            // Under the synchronous call D, N runs Sub2 in a new execution, which returns its
            // results in TS.SequenceCall.ResultList: S1, and S2 calling Sub3, which ran S3.
            Step call = Engine.NewStep("N", "SequenceCall", true, "Sub");
            PropertyObject inner = Failed(Engine.AddSequenceCall(Engine.NewResult(Engine.NewStep("S2"), 6), "Sub3",
                Failed(Engine.NewResult(Engine.NewStep("S3"), 7))));
            PropertyObject result = Failed(Engine.AddSequenceCall(Engine.NewResult(call, 4), "Sub2",
                Engine.NewResult(Engine.NewStep("S1"), 5), inner));
            result.SetValBoolean("AsyncMode", 0, false);
            // N is added under parent id 3, the call D, with a subsection that holds the Sub2
            // markers.
            E.Add(call, result, 3, Engine.NewSection("N", "", "", ("(Sub2)", "(/Sub2)")));
            Generate();
            // D is added again, now final and failed, so the stack can be built from D down
            // through N.
            Failed(Call(3, "D", MainId, provisional: false));

            Assert.Equal(6, Generate());

            // Each entry reads file/sequence/step/result id. The stack runs from the outer call D
            // down to S3. S1 is missing because it was not marked failed.
            string[] expected = { "MainSequence.seq/MainSequence/D/3", "Sub.seq/Sub/N/4", "Sub2.seq/Sub2/S2/6", "Sub3.seq/Sub3/S3/7" };
            Assert.Equal(expected.Length, E.CriticalFailureStack.GetNumElements());
            for (int i = 0; i < expected.Length; i++)
            {
                PropertyObject entry = E.CriticalFailureStack.GetPropertyObjectByOffset(i, 0);
                Assert.Equal(expected[i], entry.GetValString("SequenceFileName") + "/" + entry.GetValString("SequenceName") + "/"
                    + entry.GetValString("StepName") + "/" + entry.GetValNumber("ResultId"));
            }
        }

        [Fact]
        public void IgnoresOtherCallbacksOtherExecutionsAndUnrecordedCalls()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            // A result from the OnStepEnd callback is expected to be neither counted nor written.
            Step(2, "Other", MainId, callbackName: "OnStepEnd");
            Step(3, "A", MainId);
            Assert.Equal(1, Generate());
            Step(4, "B", MainId);
            // Parent id 99 matches no result that was added, so this step must stay out of the
            // report.
            Step(5, "Elsewhere", 99);
            Step(6, "Lost", MainId);
            Assert.Equal(2, Generate());
            // Setting RecordNoResults before call 7 keeps both the call and its child step 8 out
            // of the report.
            E.Context.CallingStep.ResultRecordingOption = ResultRecordingOptions.RecordNoResults;
            Call(7, "Unrecorded", MainId, provisional: false);
            Generate();
            Step(8, "Child", 7);
            Generate();

            string text = ReadShared(TempPath);
            // The "<step <Index>>" snippet numbers the rows, so B appears as row 1 straight after
            // A.
            Assert.Contains("A</step><step 1>B</step>", text);
            Assert.DoesNotContain("Other", text);
            Assert.DoesNotContain("Elsewhere", text);
            Assert.DoesNotContain("Lost", text);
            Assert.DoesNotContain("Unrecorded", text);
            Assert.DoesNotContain("Child", text);
        }

        [Fact]
        public void ThrowsForAParameterArrayOfTheWrongType()
        {
            NewUUT();
            PropertyObject references = new PropertyObject(PropertyValueTypes.PropValType_Reference);
            PropertyObject numbers = new PropertyObject(PropertyValueTypes.PropValType_Number);

            // A Number array is passed where callback names belong, so the call both throws and
            // sets ErrorOccurred.
            ArgumentException e = Assert.Throws<ArgumentException>(() => E.Generator.ProcessResults(E.Context, references, references,
                numbers, numbers, new ReportSection(), "", ref E.CriticalFailureStack, ref E.ErrorMessage, ref E.ErrorCode, ref E.ErrorOccurred));

            Assert.Equal("callbackNames", e.ParamName);
            Assert.True(E.ErrorOccurred);
        }

        [Fact]
        public void ChildResultsMaskFlagsResultsWithChildResults()
        {
            NewUUT();
            Main(provisional: true);
            Generate();
            Call(2, "D", MainId, provisional: true);
            Step(3, "A", MainId);
            PostActionStep(4, provisional: true);
            Generate();
            Step(5, "D1", 2);
            Step(6, "Q", 4, callbackName: "PostAction");
            Generate();
            // These are re-added as final without Generate, so they stay pending for
            // PendingResults.
            Call(2, "D", MainId, provisional: false);
            Step(3, "A", MainId);
            PostActionStep(4, provisional: false);
            int[] mask = null;

            E.Generator.GetChildResultsMask(E.PendingResults(), ref mask, ref E.ErrorMessage, ref E.ErrorCode, ref E.ErrorOccurred);

            // There is one entry per pending result. D has child D1 under id 2, A has no children,
            // and P has Q from its PostAction callback.
            Assert.Equal(new[] { (int)ReportSectionReportOptions.ReportOptionSubsequenceHasNewResults, 0,
                (int)ReportSectionReportOptions.ReportOptionPostActionHasNewResults }, mask);
        }
    }
}
