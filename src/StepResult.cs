/*
 * Holds one TestStand step result: its identity taken from the result's TS container, its report
 * section and its byte span in a temporary report stream. UpdateReport_Internal inserts the
 * section's full text on the first pass and attaches the section under the parent's chosen
 * subsection. On later passes it shifts the stored offsets and, if UpdateExisting has flagged a
 * replacement, rewrites that span in place and swaps the section in the parent.
 * CollectionStepResult builds on these members.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using NationalInstruments.TestStand.Shared.TSDotNetLib;
using API = NationalInstruments.TestStand.Interop.API;


namespace JaltaVia
{
    public class StepResult : IStepResult
    {
        private static StepResultType mStepResultType = StepResultType.StepResult;
        private string mStepName;
        private int mStepResultId;
        private int mBlockLevel;
        /// <summary>
        /// Set by UpdateExisting when a newer result arrives after this one was written, and
        /// cleared once the span has been rewritten.
        /// </summary>
        private bool mReplaceExistingResult = false;
        private bool mHasBeenProcessed = false;
        /// <summary>
        /// Position of this section inside the parent's subsection list, recorded on the first
        /// write; -1 until then.
        /// </summary>
        private int mParentReportSectionIndex = -1;
        private bool mThreadCompleteProvisionalResult = false;
        private bool mProvisionalResult = false;
        private string mSequenceName;
        private string mSequenceFilePath;
        /// <summary>
        /// Stays -1 for a result created without a parent.
        /// </summary>
        private int mParentStepResultId = (-1);
        private string mInitialIndentation;
        private API.ReportSection mStepReportSection;
        private long mStepResultStartFileOffset = (-1);
        private long mStepResultEndFileOffset = (-1);

        public StepResultType StepResultType => mStepResultType;

        public string StepName => mStepName;
        public int StepResultId => mStepResultId;
        public int BlockLevel => mBlockLevel;

        public bool ReplaceExistingResult
        {
            get { return mReplaceExistingResult; }
            set { mReplaceExistingResult = value; }
        }

        public bool HasBeenProcessed
        {
            get { return mHasBeenProcessed; }
            set { mHasBeenProcessed = value; }
        }

        public int ParentReportSectionIndex
        {
            get { return mParentReportSectionIndex; }
            set { mParentReportSectionIndex = value; }
        }

        public bool IsThreadCompleteProvisionalResult => mThreadCompleteProvisionalResult;
        public bool IsProvisionalResult => mProvisionalResult;
        internal string SequenceName => mSequenceName;
        internal string SequenceFilePath => mSequenceFilePath;
        internal int ParentStepResultId => mParentStepResultId;
        internal string InitialIndentation => mInitialIndentation;
        internal API.ReportSection StepReportSection => mStepReportSection;
        internal long StepResultStartFileOffset
        {
            get { return mStepResultStartFileOffset; }
            set { mStepResultStartFileOffset = value; }
        }

        internal long StepResultEndFileOffset
        {
            get { return mStepResultEndFileOffset; }
            set { mStepResultEndFileOffset = value; }
        }

        internal bool mAddedToNewThreadResultList = false;

        /// <summary>
        /// Reads TS.Id, which must exist. Block level stays 0 when Blocklevel is absent. With a
        /// null step, such as a thread-complete result, the name and sequence fields stay null.
        /// </summary>
        [CLSCompliant(false)]
        public StepResult(CollectionStepResult parentStepResult, API.Step step, API.PropertyObject result, API.ReportSection stepResultReportSection, bool isProvisionalResult, string initialIndentation)
        {
            mStepReportSection = stepResultReportSection;
            mInitialIndentation = initialIndentation;
            mProvisionalResult = isProvisionalResult;

            API.PropertyObject tsResult = result.GetPropertyObject("TS");
            mThreadCompleteProvisionalResult = tsResult.Exists("ThreadComplete");
            mStepResultId = (int)tsResult.GetValNumber("Id");

            if (tsResult.Exists("Blocklevel"))
                mBlockLevel = (int)tsResult.GetValNumber("Blocklevel");

            if (step != null)
            {
                mStepName = step.Name;
                API.Sequence stepSequence = step.Sequence;
                mSequenceFilePath = stepSequence.SequenceFile.Path;
                mSequenceName = stepSequence.Name;
            }

            if (parentStepResult != null)
                mParentStepResultId = parentStepResult.StepResultId;
        }

        /// <summary>
        /// The copy starts unprocessed with -1 offsets and no pending replacement, so the next
        /// write inserts it as new text; the report section object is shared with the original.
        /// </summary>
        internal StepResult(StepResult originalStepResult)
        {
            mStepName = originalStepResult.mStepName;
            mStepResultId = originalStepResult.mStepResultId;
            mBlockLevel = originalStepResult.mBlockLevel;
            mThreadCompleteProvisionalResult = originalStepResult.mThreadCompleteProvisionalResult;
            mSequenceName = originalStepResult.mSequenceName;
            mSequenceFilePath = originalStepResult.mSequenceFilePath;
            mParentStepResultId = originalStepResult.mParentStepResultId;
            mInitialIndentation = originalStepResult.mInitialIndentation;
            mProvisionalResult = originalStepResult.mProvisionalResult;
            mStepReportSection = originalStepResult.mStepReportSection;
        }

        /// <summary>
        /// parentStepResult must be non-null, because both branches use its report section. The
        /// section's full text is written as one span, and the stored offsets move by the
        /// adjustment from earlier writes.
        /// </summary>
        internal long UpdateReport_Internal(bool usingConserveMemory, ref ReportFileStream tempFileStream, ref long initFileOffset, long initOffsetAdjustment, CollectionStepResult parentStepResult, int reportSubSectionIndex, ref int newStepsResultsStartIndex)
        {
            long fileOffset = initFileOffset;
            long offsetAdjustment = initOffsetAdjustment;

            if (!mHasBeenProcessed)
            {
                // The section is placed at the next free child index of the parent's subsection,
                // and that index is kept for later replacement.
                parentStepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.InsertExisting(StepReportSection, newStepsResultsStartIndex);
                ParentReportSectionIndex = newStepsResultsStartIndex;
                newStepsResultsStartIndex++;

                mStepResultStartFileOffset = fileOffset;
                // Lone line feeds are turned into CRLF before the insert, just as for collection
                // headers.
                fileOffset += tempFileStream.Insert(fileOffset, Regex.Replace(StepReportSection.GetAllText(), @"(?<!\r)\n", "\r\n"));
                mStepResultEndFileOffset = fileOffset;

                // Example: 120 bytes written at offset 500 give the span 500–620 and add 120 to
                // the adjustment.
                offsetAdjustment = offsetAdjustment + mStepResultEndFileOffset - mStepResultStartFileOffset;

                mHasBeenProcessed = true;
            }
            else
            {
                //if this step result has been processed then it means the pass has moved all the way to the last step result for a step in the rpt file
                //subsequent steps may have a smaller rpt snippet and the input file stream may need ot have data removed

                mStepResultStartFileOffset += offsetAdjustment;
                // Both ends move by the bytes inserted or removed earlier in this pass.
                mStepResultEndFileOffset += offsetAdjustment;

                if (ReplaceExistingResult)
                {
                    // Example: a span of 120 bytes replaced by 90 bytes ends 30 bytes earlier and
                    // lowers the adjustment by 30.
                    var oldStepResultLength = mStepResultEndFileOffset - mStepResultStartFileOffset;
                    var newStepResultLength = tempFileStream.Replace(mStepResultStartFileOffset, oldStepResultLength, Regex.Replace(StepReportSection.GetAllText(), @"(?<!\r)\n", "\r\n"));
                    mStepResultEndFileOffset = mStepResultStartFileOffset + newStepResultLength;
                    offsetAdjustment += (newStepResultLength - oldStepResultLength);

                    // The new section is inserted at the recorded index, which pushes the old one
                    // to index+1 so it can be removed.
                    parentStepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.InsertExisting(StepReportSection, ParentReportSectionIndex);
                    parentStepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.Remove(ParentReportSectionIndex + 1);

                    ReplaceExistingResult = false;
                }

                // The caller continues right after this span, whether or not it was rewritten.
                fileOffset = mStepResultEndFileOffset;
            }

            initFileOffset = fileOffset;
            return offsetAdjustment;
        }

        /// <summary>
        /// Takes the newer result's provisional flag and report section. Offsets and the processed
        /// state are kept, so the next report pass can locate the old span.
        /// </summary>
        internal void UpdateExisting(IStepResult updatedStepResultI, bool usingConserveMemory, ref ReportFileStream tempFileStream)
        {
            StepResult updatedStepResult = (StepResult)updatedStepResultI;
            mProvisionalResult = updatedStepResult.mProvisionalResult;
            mStepReportSection = updatedStepResult.mStepReportSection;

            if (mHasBeenProcessed)
            {
                // if the code has already been processed then set this flag so don't have to do a left and right fenses on the
                // rpt file when combining provisional and complete results.
                mReplaceExistingResult = true;
            }
        }
    }

}
