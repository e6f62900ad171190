namespace JaltaVia
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using NationalInstruments.TestStand.Interop.API;
    using NationalInstruments.TestStand.Shared.TSDotNetLib;

    /// <summary>
    /// Holds the child results of one sequence call or post action step, keyed by step result id,
    /// and tracks where their header, steps, closing block-level snippets and footer sit in the
    /// temporary report file so later updates can insert, replace or delete them in place.
    /// </summary>
    class ChildStepResults
    {
        private ChildResultTypeEnum mResultType;
        private bool mHasBeenProcessed;
        private bool mHasAddedChildStepResults;
        /// <summary>
        /// Counts step results already written to the file; it keeps growing after processed
        /// results are dropped from memory, so it stands in for the step count in conserve memory
        /// mode.
        /// </summary>
        private long mNumStepResultsPersisted;
        /// <summary>
        /// Number of results still held in memory after the last partial removal; used to avoid
        /// counting them twice in the NumSteps value.
        /// </summary>
        private long mNumStepResultsPersistedButNotRemoved;
        /// <summary>
        /// Position in the step's report subsections where the next new section is inserted; it
        /// advances once for each section added so sections stay in file order.
        /// </summary>
        private int mNewStepsResultsStartIndex;
        /// <summary>
        /// Set once every child result has been removed from memory; it lets later updates behave
        /// as if results still exist instead of falling back to subsection 0.
        /// </summary>
        internal bool mStepResultsRptSectionsUpdatedDueConserveMemory;
        private long mAllStepsResultStartFileOffset;
        private long mAllStepsResultEndFileOffset;
        private long mChildStepResultStartOffset;
        private long mChildStepResultEndOffset;
        private long mChildHeaderStartOffset;
        private long mChildHeaderEndOffset;
        private long mChildFooterStartOffset;
        private long mChildFooterEndOffset;
        private bool mInsertedClosingBlockLevelSnippets;
        private bool mBlockLevelChanged;
        private bool mHasAddedRootAfterBlockLevelChange;
        private long mNumStepsinBlockLevel;
        /// <summary>
        /// Block level the closing snippets were written for; if the last step's level differs
        /// later, the closing snippets are deleted and rewritten.
        /// </summary>
        private long mClosingBlockLevelStart;
        private long mClosingBlockLevelStartOffset;
        private long mClosingBlockLevelEndOffset;

        internal ChildResultTypeEnum ResultType
        {
            get { return this.mResultType; }
        }

        internal List<IStepResult> UnprocessedStepResults
        {
            get { return this.mUnprocessedStepResults; }
        }

        internal SortedList<int, IStepResult> StepResults
        {
            get { return this.mStepResults; }
        }

        private List<IStepResult> mUnprocessedStepResults = new List<IStepResult>();
        private SortedList<int, IStepResult> mStepResults = new SortedList<int, IStepResult>();

        public ChildStepResults(ChildResultTypeEnum resultType)
        {
            this.mResultType = resultType;
        }

        /// <summary>
        /// The subsection index equals the enum value of the result type, so sequence call results
        /// use subsection 0 and post action results use subsection 1.
        /// </summary>
        private int GetReportSubSectionIndex(CollectionStepResult stepResult)
        {
            int reportSubSectionIndex = (int)this.mResultType;
            // If we are in conserve memory mode and we loaded a result where the sequence call had 0 results inside 
            // it's sub sequence, then it wasn't added to any of the report subsections. Therefore, we need to look
            // for the results in the subsection index 0. This is done by checking mStepResultRptSectionsUpdatedDueConserveMemory 
            // flag. It should only be true in Conserve memory mode.
            if (stepResult.mChildSequenceCallStepResults.Count == 0 && !stepResult.mChildSequenceCallStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory)
            {
                reportSubSectionIndex = 0;
            }
            return reportSubSectionIndex;

        }

        /// <summary>
        /// Writes or refreshes this collection's markup in the temporary file starting at
        /// initFileOffset, and moves initFileOffset past it. Offsets stored from earlier calls are
        /// shifted by the running adjustment, because text inserted or deleted before them moves
        /// them. Returns that adjustment, which grows by every byte this call inserts and shrinks
        /// by every byte it deletes.
        /// </summary>
        internal long UpdateReport_Internal(SequenceContext seqContext, bool usingConserveMemory, ref ReportFileStream tempFileStream, string[] reportSnippets, ref long initFileOffset, long initOffsetAdjustment, CollectionStepResult stepResult, CollectionStepResult parentStepResult, ref int newStepsResultsStartIndex, ref bool addedClosingBlockLevel)
        {
            long currentFileOffset = initFileOffset;
            long offsetAdjustment = initOffsetAdjustment;

            int reportSubSectionIndex = GetReportSubSectionIndex(stepResult);
            addedClosingBlockLevel = false;

            StringBuilder stepResultText;
            string allStepsResultText;


            // Results removed in conserve memory mode still count as having content, so the stored
            // header and footer offsets keep being maintained.
            if (this.mStepResults.Count > 0 || this.mStepResultsRptSectionsUpdatedDueConserveMemory)
            {
                int blockLevelIndex = 0;
                bool updatedBlockLevel = mBlockLevelChanged;

                StringBuilder sequenceResultStartText = new StringBuilder(1024);
                StringBuilder sequenceResultEndText = new StringBuilder(1024);

                // The header is rebuilt on the first write and whenever the step replaces its
                // existing result, so a refreshed NumSteps value reaches the file.
                if (!mHasAddedChildStepResults || stepResult.ReplaceExistingResult)
                {
                    if (parentStepResult != null)
                    {
                        sequenceResultStartText.Append(reportSnippets[(int)ReportLocation.BeforeBlockLevelChanges]);
                        addedClosingBlockLevel = true;
                    }
                    sequenceResultStartText.Append(reportSnippets[(int)ReportLocation.BlockLevelIncrease]);

                    string reportSnippet = reportSnippets[(int)ReportLocation.BeforeSequenceResultsStart];
                    if (!string.IsNullOrEmpty(reportSnippet))
                    {
                        if (reportSnippet.Contains(TSStrings.NumStepsMacro))
                        {
                            long numSteps = 0;
                            // In the case that we are in the conserve memory mode, we need to get the total numbers of step results that we have had so far, since we
                            // are out putting the header every time we encounter a new step result.
                            if (!usingConserveMemory)
                            {
                                if (stepResult.IsProvisionalResult)
                                    numSteps = (this.mNumStepResultsPersisted - 1);
                                else
                                    numSteps = this.StepResults.Count - 1;
                            }
                            else
                            {
                                if (stepResult.IsProvisionalResult)
                                    numSteps = (mStepResults.Count + mNumStepResultsPersisted - mNumStepResultsPersistedButNotRemoved - 1);
                                else
                                    numSteps = (this.mNumStepResultsPersisted - 1);
                            }
                            reportSnippet = reportSnippet.Replace(TSStrings.NumStepsMacro, numSteps.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                        sequenceResultEndText.Append(reportSnippet);
                    }
                }

                if (!this.mHasAddedChildStepResults)
                {
                    // First write: the header goes in as a new section at the end of the
                    // subsection, and its length is added to the adjustment so offsets stored for
                    // later content stay correct.
                    this.mChildStepResultStartOffset = currentFileOffset;
                    this.mChildHeaderStartOffset = currentFileOffset;
                    this.AddReportSnippetToReportAndFile(seqContext, ref tempFileStream, ref currentFileOffset, reportSubSectionIndex, stepResult.StepReportSection, stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].Header, sequenceResultStartText.ToString(), sequenceResultEndText.ToString(), -1);
                    this.mNewStepsResultsStartIndex++;

                    // Header and body have already been moved into the inserted section; clearing
                    // them stops the same text from being written a second time.
                    stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].Header = string.Empty;
                    stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].Body = string.Empty;

                    this.mChildHeaderEndOffset = currentFileOffset;
                    offsetAdjustment += (this.mChildHeaderEndOffset - this.mChildHeaderStartOffset);
                }
                else
                {
                    // Later writes: the header is already in the file, so only its stored offsets
                    // are moved by the adjustment before they are used.
                    mChildStepResultStartOffset += offsetAdjustment;
                    mChildHeaderStartOffset += offsetAdjustment;
                    mChildHeaderEndOffset += offsetAdjustment;
                    if (stepResult.ReplaceExistingResult)
                    {
                        if (this.StepResults.Count > 0 || this.mStepResultsRptSectionsUpdatedDueConserveMemory)
                        {
                            if (stepResult.StepReportSection.ReportSubsections.Count > 0)
                            {
                                StringBuilder sb = new StringBuilder(2048);
                                sb.Append(sequenceResultStartText);
                                sb.Append(stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections[0].Body);
                                sb.Append(sequenceResultEndText);
                                long originalLength = this.mChildHeaderEndOffset - this.mChildHeaderStartOffset;
                                // The file holds CRLF line ends, so bare LF characters are
                                // converted before replacing; a length change is carried into the
                                // adjustment.
                                long newLength = tempFileStream.Replace(this.mChildHeaderStartOffset, originalLength, Regex.Replace(sb.ToString(), "(?<!\r)\n", "\r\n"));
                                this.mChildHeaderEndOffset = this.mChildHeaderStartOffset + newLength;
                                offsetAdjustment += newLength - originalLength;
                                stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections[0].Header = sequenceResultStartText.ToString();

                                if (this.mStepResults.Count > 0 && sequenceResultEndText.Length > 0)
                                {
                                    stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections[0].Footer = sequenceResultEndText.ToString();
                                }
                            }
                        }
                    }
                    // always please note this
                    currentFileOffset = this.mChildHeaderEndOffset;
                }

                blockLevelIndex = 0;
                bool isInsertedInsideLoop = false;
                updatedBlockLevel = this.mBlockLevelChanged;
                IList<IStepResult> stepResults = this.mStepResults.Values;


                for (int stepIndex = 0; stepIndex < stepResults.Count; stepIndex++)
                {
                    IStepResult curStepResult = stepResults[stepIndex];
                    bool currentStepHasBeenProcessed = curStepResult.HasBeenProcessed;

                    // Check the current flag value and decide whether to call AddReportSnippetToReportAndFile.
                    if (!currentStepHasBeenProcessed)
                    {
                        // On later passes, new steps go in before the closing block-level snippets
                        // written last time, not after the last processed step.
                        if (this.mHasAddedChildStepResults && isInsertedInsideLoop == false)
                        {
                            currentFileOffset = this.mClosingBlockLevelStartOffset + offsetAdjustment;
                            isInsertedInsideLoop = true;
                        }

                        StringBuilder rsText = new StringBuilder(1024);

                        // Moving to a deeper block level writes one increase snippet per level.
                        // The closing snippet for the previous block is added only when the block
                        // is not at the start and a nested call has not already written one.
                        if (curStepResult.BlockLevel > blockLevelIndex)
                        {
                            if ((stepIndex != 0) && (updatedBlockLevel == false))
                            {

                                rsText.Append(reportSnippets[(int)ReportLocation.BeforeBlockLevelChanges]);
                                addedClosingBlockLevel = true;
                            }

                            for (int i = blockLevelIndex; i < curStepResult.BlockLevel; i++)
                            {
                                rsText.Append(reportSnippets[(int)ReportLocation.BlockLevelIncrease]);
                            }

                            rsText.Append(reportSnippets[(int)ReportLocation.AfterBlockLevelChanges]);

                            mNumStepsinBlockLevel = 0;
                        }
                        else if (curStepResult.BlockLevel < blockLevelIndex)
                        {

                            if (updatedBlockLevel == false)
                            {
                                rsText.Append(reportSnippets[(int)ReportLocation.BeforeBlockLevelChanges]);
                                addedClosingBlockLevel = true;
                            }
                            for (int i = blockLevelIndex; i > curStepResult.BlockLevel; i--)
                            {
                                rsText.Append(reportSnippets[(int)ReportLocation.BlockLevelDecrease]);
                            }

                            // Always true inside the loop, so the after-change snippet is always
                            // written here.
                            if (stepIndex < stepResults.Count)
                            {
                                rsText.Append(reportSnippets[(int)ReportLocation.AfterBlockLevelChanges]);
                                mNumStepsinBlockLevel = 0;
                            }
                        }
                        else
                        {
                            // we did not add root yet
                            if (this.mHasAddedRootAfterBlockLevelChange == false || updatedBlockLevel == true)
                            {
                                addedClosingBlockLevel = true;
                                rsText.Append(reportSnippets[(int)ReportLocation.AfterBlockLevelChanges]);
                                mNumStepsinBlockLevel = 0;
                                updatedBlockLevel = false;
                                mHasAddedRootAfterBlockLevelChange = true;
                            }
                        }

                        string reportSnippet = reportSnippets[(int)ReportLocation.BeforeStepResult];
                        if (!string.IsNullOrEmpty(reportSnippet))
                        {
                            bool hasAfterBlockLevelChanges = !string.IsNullOrEmpty(reportSnippets[(int)ReportLocation.AfterBlockLevelChanges]);

                            // When an after-change snippet exists, the first step in a block gets
                            // no before-step snippet, because the after-change snippet takes its
                            // place.
                            if (!hasAfterBlockLevelChanges || mNumStepsinBlockLevel != 0)
                            {
                                if (reportSnippet.Contains(TSStrings.IndexMacro))
                                {
                                    reportSnippet = reportSnippet.Replace(TSStrings.IndexMacro, this.mNumStepResultsPersisted.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                }
                                rsText.Append(reportSnippet);
                            }
                        }

                        // Subtracting the offset before the insert and adding it back afterwards
                        // adds just the inserted length to the adjustment.
                        offsetAdjustment -= currentFileOffset;
                        this.AddReportSnippetToReportAndFile(seqContext, ref tempFileStream, ref currentFileOffset, reportSubSectionIndex, stepResult.StepReportSection, rsText.ToString(), "", "", this.mNewStepsResultsStartIndex);
                        this.mNewStepsResultsStartIndex++;
                        offsetAdjustment += currentFileOffset;

                        mNumStepResultsPersisted++;
                    }
                    // Every result is passed down, including ones already processed, so nested
                    // content can refresh its own offsets and write its new entries.
                    if (curStepResult.StepResultType == (StepResultType.StepResult))
                    {
                        offsetAdjustment = ((StepResult)curStepResult).UpdateReport_Internal(usingConserveMemory, ref tempFileStream, ref currentFileOffset, offsetAdjustment, stepResult, reportSubSectionIndex, ref this.mNewStepsResultsStartIndex);
                    }
                    else
                    {
                        bool curStepAddedClosingBlockLevel = false;
                        offsetAdjustment = ((CollectionStepResult)curStepResult).UpdateReport_Internal(seqContext, usingConserveMemory, ref tempFileStream, reportSnippets, ref currentFileOffset, offsetAdjustment, stepResult, reportSubSectionIndex, ref this.mNewStepsResultsStartIndex, ref curStepAddedClosingBlockLevel);
                        if (curStepAddedClosingBlockLevel == true)
                        {
                            updatedBlockLevel = true;
                        }
                    }

                    if (!currentStepHasBeenProcessed)
                    {
                        offsetAdjustment -= currentFileOffset;
                        this.AddReportSnippetToReportAndFile(seqContext, ref tempFileStream, ref currentFileOffset, reportSubSectionIndex, stepResult.StepReportSection, reportSnippets[(int)ReportLocation.AfterStepResult], "", "", this.mNewStepsResultsStartIndex);
                        this.mNewStepsResultsStartIndex++;
                        offsetAdjustment += currentFileOffset;
                    }

                    blockLevelIndex = curStepResult.BlockLevel;
                    mNumStepsinBlockLevel++;
                }

                // If the final block level or the changed flag differs from the values used last
                // time, the old closing snippets are deleted from the file and from the report
                // sections, and then rebuilt below.
                if (this.mInsertedClosingBlockLevelSnippets)
                {
                    mClosingBlockLevelStartOffset += offsetAdjustment;
                    mClosingBlockLevelEndOffset += offsetAdjustment;

                    if (blockLevelIndex != this.mClosingBlockLevelStart || updatedBlockLevel != this.mBlockLevelChanged)
                    {
                        ReportSections rs = stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections;
                        tempFileStream.Delete(this.mClosingBlockLevelStartOffset, this.mClosingBlockLevelEndOffset - this.mClosingBlockLevelStartOffset);
                        offsetAdjustment -= this.mClosingBlockLevelEndOffset - this.mClosingBlockLevelStartOffset;
                        currentFileOffset = this.mClosingBlockLevelStartOffset;
                        rs.Remove(this.mNewStepsResultsStartIndex);
                        this.mInsertedClosingBlockLevelSnippets = false;
                    }
                }

                if (!this.mInsertedClosingBlockLevelSnippets)
                {
                    this.mClosingBlockLevelStart = blockLevelIndex;
                    this.mClosingBlockLevelStartOffset = currentFileOffset;
                    this.mBlockLevelChanged = updatedBlockLevel;

                    StringBuilder s = new StringBuilder(1024);
                    if (updatedBlockLevel == false)
                    {
                        s.Append(reportSnippets[(int)ReportLocation.BeforeBlockLevelChanges]);
                        addedClosingBlockLevel = true;

                    }
                    // Closes every level from the last step's level down to level 0, where the step
                    // loop started. Example: with the last level at 3, three decrease snippets are
                    // written.
                    for (long i = mClosingBlockLevelStart; i > 0; i--)
                    {
                        s.Append(reportSnippets[(int)ReportLocation.BlockLevelDecrease]);
                    }

                    offsetAdjustment -= currentFileOffset;
                    AddReportSnippetToReportAndFile(seqContext, ref tempFileStream, ref currentFileOffset, reportSubSectionIndex, stepResult.StepReportSection, s.ToString(), "", "", mNewStepsResultsStartIndex);
                    offsetAdjustment += currentFileOffset;

                    mClosingBlockLevelEndOffset = currentFileOffset;
                    mInsertedClosingBlockLevelSnippets = true;
                }


                // First write: the footer is added after the closing snippets; after this, only
                // its offsets are moved and, on replace, its text is rewritten.
                if (!this.mHasAddedChildStepResults)
                {
                    this.mHasAddedChildStepResults = true;
                    this.mChildFooterStartOffset = currentFileOffset;
                    this.AddReportSnippetToReportAndFile(seqContext, ref tempFileStream, ref currentFileOffset, reportSubSectionIndex, stepResult.StepReportSection, stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].Footer, reportSnippets[(int)ReportLocation.AfterSequenceResultsEnd], reportSnippets[(int)ReportLocation.BlockLevelDecrease], -1);
                    stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].Footer = string.Empty;
                    this.mChildFooterEndOffset = currentFileOffset;
                    this.mChildStepResultEndOffset = currentFileOffset;
                    offsetAdjustment += (this.mChildFooterEndOffset - this.mChildFooterStartOffset);

                }
                else
                {
                    this.mChildStepResultEndOffset += offsetAdjustment;
                    this.mChildFooterStartOffset += offsetAdjustment;
                    this.mChildFooterEndOffset += offsetAdjustment;

                    if (stepResult.ReplaceExistingResult)
                    {
                        StringBuilder sb = new StringBuilder(2048);

                        // The footer is the last subsection.
                        int footerSubsectionIndex = stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.Count - 1;

                        sb.Append(reportSnippets[(int)ReportLocation.AfterSequenceResultsEnd]);
                        sb.Append(stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections[footerSubsectionIndex].Body);
                        sb.Append(reportSnippets[(int)ReportLocation.BlockLevelDecrease]);




                        long originalLength = this.mChildFooterEndOffset - this.mChildFooterStartOffset;
                        long newLength = tempFileStream.Replace(this.mChildFooterStartOffset, originalLength, Regex.Replace(sb.ToString(), "(?<!\r)\n", "\r\n"));
                        this.mChildFooterEndOffset = this.mChildFooterStartOffset + newLength;
                        offsetAdjustment += newLength - originalLength;

                        if (reportSnippets[(int)ReportLocation.AfterSequenceResultsEnd] != null)
                        {
                            if (this.StepResults.Count > 0)
                                stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections[footerSubsectionIndex].Header = reportSnippets[(int)ReportLocation.AfterSequenceResultsEnd];
                        }

                        if (reportSnippets[(int)ReportLocation.BlockLevelDecrease] != null)
                        {
                            stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections[footerSubsectionIndex].Footer = reportSnippets[(int)ReportLocation.BlockLevelDecrease];
                        }
                    }
                    // always please note this
                    currentFileOffset = this.mChildFooterEndOffset;
                }
            }
            else if (this.mHasAddedChildStepResults)
            {
                long childStepResultStart = this.mChildStepResultStartOffset + offsetAdjustment;
                long childStepResultEnd = this.mChildStepResultEndOffset + offsetAdjustment;

                // In conserve memory mode, if this is a asynchronous new thread seq call, we need to save the markup results inside the tmp report file in order to generate the report for the new thread seq call
                // later on. We have to do this because the instrumented child steps inside the new thread seq call will generate instrumented report results under callback 1, therefore we only have 1 file
                // position to save the markup for the new thread seq call.  
                if (usingConserveMemory == true && (stepResult.SeqCallMode == SequenceCallModeEnum.AsynchronousNewThreadSeqCall) && !stepResult.IsProvisionalResult)
                {
                    // We need to save the report snippets for the new thread results 
                    stepResult.SavedReportSnippetForNewThreadResults = GetNewThreadReportSnippet(ref tempFileStream, stepResult.ChildNewThreadSequenceCallStepResults.Count, reportSnippets, offsetAdjustment);
                }

                tempFileStream.Delete(childStepResultStart, childStepResultEnd - childStepResultStart);

                this.mChildStepResultEndOffset = this.mChildStepResultStartOffset;
                offsetAdjustment += childStepResultStart - childStepResultEnd;
                currentFileOffset = this.mChildStepResultEndOffset;
                this.mHasAddedChildStepResults = false;

                this.mNewStepsResultsStartIndex = 0;
            }

            stepResultText = new StringBuilder(2048);

            allStepsResultText = string.Empty;
            // When the results are gone (for example, taken by a new thread or new execution), the
            // text stored in the report subsection is written out instead, wrapped in block-level
            // snippets.
            if (this.mStepResults.Count == 0 && !this.mStepResultsRptSectionsUpdatedDueConserveMemory)
            {
                // If the step results have been removed from the sequence call step (new seq instance/new thread), 
                // then get the report section in the subsection 0 instead.
                if ((stepResult.StepReportSection.ReportSubsections.Count > 0) && !stepResult.IsProvisionalResult)
                {
                    if (((this.mResultType == ChildResultTypeEnum.SequenceCallResults) && (stepResult.SeqCallMode != SequenceCallModeEnum.NotASequenceCall)) ||
                        ((this.mResultType == ChildResultTypeEnum.PostActionResults) && (stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.Count == 0)))
                    {
                        allStepsResultText = stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].GetAllText();
                        if (!string.IsNullOrEmpty(allStepsResultText))
                        {
                            stepResultText.Append(reportSnippets[(int)ReportLocation.BeforeBlockLevelChanges]);
                            stepResultText.Append(reportSnippets[(int)ReportLocation.BlockLevelIncrease]);
                            stepResultText.Append(allStepsResultText);
                            stepResultText.Append(reportSnippets[(int)ReportLocation.BlockLevelDecrease]);
                        }
                    }
                }
            }

            // The first time, the text is inserted and its range is recorded; after that the range
            // is only moved, or replaced when the step replaces its result.
            if (this.mHasBeenProcessed == false)
            {
                this.mAllStepsResultStartFileOffset = currentFileOffset;
                if (!string.IsNullOrEmpty(stepResultText.ToString()))
                {
                    currentFileOffset += tempFileStream.Insert(currentFileOffset, Regex.Replace(stepResultText.ToString(), "(?<!\r)\n", "\r\n"));
                }

                this.mAllStepsResultEndFileOffset = currentFileOffset;
                offsetAdjustment += this.mAllStepsResultEndFileOffset - this.mAllStepsResultStartFileOffset;

                if (!string.IsNullOrEmpty(allStepsResultText))
                {
                    // Stores the same wrapping snippets in the report sections that were written
                    // to the file, so later text taken from those sections matches the file.
                    stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].Header = reportSnippets[(int)ReportLocation.BeforeBlockLevelChanges] + reportSnippets[(int)ReportLocation.BlockLevelIncrease] + stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].Header;
                    stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].Footer += reportSnippets[(int)ReportLocation.BlockLevelDecrease];
                    addedClosingBlockLevel = true;
                }

                this.mHasBeenProcessed = true;
            }
            else
            {
                this.mAllStepsResultStartFileOffset += offsetAdjustment;
                this.mAllStepsResultEndFileOffset += offsetAdjustment;

                if (stepResult.ReplaceExistingResult && !string.IsNullOrEmpty(allStepsResultText))
                {
                    long originalLength = this.mAllStepsResultEndFileOffset - this.mAllStepsResultStartFileOffset;
                    long newLength = tempFileStream.Replace(this.mAllStepsResultStartFileOffset, originalLength, Regex.Replace(stepResultText.ToString(), "(?<!\r)\n", "\r\n"));
                    this.mAllStepsResultEndFileOffset = this.mAllStepsResultStartFileOffset + newLength;
                    offsetAdjustment += newLength - originalLength;
                }
                // always please note this
                currentFileOffset = this.mAllStepsResultEndFileOffset;
            }

            initFileOffset = currentFileOffset;
            return offsetAdjustment;
        }

        /// <summary>
        /// Reads the markup of the child step results from the temporary report file and wraps it with the
        /// sequence results start and end snippets, so that it can be used later for a new thread sequence call.
        /// </summary>
        internal string GetNewThreadReportSnippet(ref ReportFileStream tempFileStream, long numofResults, string[] reportSnippets, long offsetAdjustment)
        {
            // Reads the bytes between the end of the header and the start of the footer, shifted
            // by the adjustment, and puts the stream position back afterwards so pending writes
            // are unaffected.
            long childStepsStartOffset = this.mChildHeaderEndOffset + offsetAdjustment;
            byte[] childStepsBytes = new byte[this.mChildFooterStartOffset + offsetAdjustment - childStepsStartOffset];
            long originalPosition = tempFileStream.Position;
            tempFileStream.Seek(childStepsStartOffset, SeekOrigin.Begin);
            tempFileStream.Read(childStepsBytes, 0, childStepsBytes.Length);
            tempFileStream.Position = originalPosition;

            StringBuilder snippetText = new StringBuilder(1024);
            string reportSnippet = reportSnippets[(int)ReportLocation.BeforeSequenceResultsStart];
            // The start snippet is added whenever it is set, with the NumSteps macro filled in
            // where it holds one.
            if (!string.IsNullOrEmpty(reportSnippet))
            {
                reportSnippet = reportSnippet.Replace(TSStrings.NumStepsMacro, (numofResults - 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                snippetText.Append(reportSnippet);
            }

            // The bytes are decoded with the stream's own encoding so the text comes back as it
            // was written.
            snippetText.Append(tempFileStream.StringEncoding.GetString(childStepsBytes));

            reportSnippet = reportSnippets[(int)ReportLocation.AfterSequenceResultsEnd];
            if (!string.IsNullOrEmpty(reportSnippet))
            {
                snippetText.Append(reportSnippet);
            }
            return snippetText.ToString();
        }

        /// <summary>
        /// Creates a new report section with the given header, body and footer, inserts it into the step's report subsection
        /// and writes its text into the temporary report file at the current file offset.
        /// </summary>
        private void AddReportSnippetToReportAndFile(SequenceContext seqContext, ref ReportFileStream tempFileStream, ref long currentFileOffset, int reportSubSectionIndex, ReportSection stepReportSection, string reportSectionBody, string reportSectionHeader = "", string reportSectionFooter = "", int reportSectionIndex = -1)
        {
            ReportSection newReportSection = seqContext.Report.NewReportSection();
            string headerText = string.Empty;
            string footerText = string.Empty;
            string bodyText = string.Empty;

            if (!string.IsNullOrEmpty(reportSectionHeader))
            {
                newReportSection.Header = reportSectionHeader;
                headerText = Regex.Replace(reportSectionHeader, "(?<!\r)\n", "\r\n");
            }

            if (!string.IsNullOrEmpty(reportSectionFooter))
            {
                newReportSection.Footer = reportSectionFooter;
                footerText = Regex.Replace(reportSectionFooter, "(?<!\r)\n", "\r\n");
            }

            if (!string.IsNullOrEmpty(reportSectionBody))
            {
                newReportSection.Body = reportSectionBody;
                bodyText = Regex.Replace(reportSectionBody, "(?<!\r)\n", "\r\n");
            }

            // A reportSectionIndex of -1 adds the section at the end; other values insert it at
            // that index so sections stay in file order.
            stepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.InsertExisting(newReportSection, reportSectionIndex);
            // The file receives header, body and footer in that order, and the offset moves
            // forward by the number of bytes inserted.
            currentFileOffset += tempFileStream.Insert(currentFileOffset, headerText + bodyText + footerText);
        }

        /// <summary>
        /// This function performs two tasks.  
        /// 1)  It checks for new step results that come in the form of StepResult objects inside the UnprocessedStepResults list and if
        ///  found will call the appropriate function to either add the step results to the final report or update the final report's corresponding report section with information from 
        /// the new step results.  
        /// 2)  It goes through the results stored in the Step Results (mStepResults) list and
        /// checks to see if the current StepResult is a CollectionStepResult  
        /// object, in which case it will call this function recursively to process new step results that may have been added
        /// since the last report update.
        /// </summary>
        internal void ProcessNewStepResults(ref Hashtable newThreadSeqCallResults, bool usingConserveMemory, ref ReportFileStream tempFileStream, string[] reportSnippets, long offsetAdjustment)
        {
            // First, process any new step results for for StepResults inside this ChildStepResult object before dealing with any new step results added to
            // the CollectionStepResult-derived objects contained in mStepResults (i.e. calling ProcessNewStepResults recursively).  
            // Process step results that were added to mUnprocessedStepResults since the last mid-sequence callback
            if (this.mUnprocessedStepResults.Count > 0)
            {
                // This checks the capacity of the unprocessed list, but it is the sorted list's
                // capacity that gets increased.
                if (this.mUnprocessedStepResults.Capacity < this.mStepResults.Count + this.mUnprocessedStepResults.Count)
                {
                    this.mStepResults.Capacity = this.mStepResults.Count + this.mUnprocessedStepResults.Count;
                }
                for (int i = 0; i < this.mUnprocessedStepResults.Count; i++)
                {
                    IStepResult unprocessedResult = this.mUnprocessedStepResults[i];

                    // If the hash table already has a result with the same StepResultId, it means that we have received a step result that is the same
                    // age as when the mid-sequence callback was sent, so we may already have a step result corresponding to the unprocessed step result.  
                    // This is usually the case when the executing sequence never sequence completes, and this case you should have only have seen:
                    // during-expression, begin, end and thread complete (see OTFModLogger::LogStepBegin to understand why end does not get logged).  
                    // Therefore, we instead call UpdateExisting on the step result already stored in the final report (basically update an existing report
                    // section with the result values).  We call the appropriate version of UpdateExisting based on the type of IStepResult object this is.
                    if (this.mStepResults.ContainsKey(unprocessedResult.StepResultId))
                    {
                        if (StepResultType.CollectionStepResult == unprocessedResult.StepResultType)
                        {
                            ((CollectionStepResult)mStepResults[unprocessedResult.StepResultId]).UpdateExisting(unprocessedResult, usingConserveMemory, ref tempFileStream);
                        }
                        else
                        {
                            ((StepResult)mStepResults[unprocessedResult.StepResultId]).UpdateExisting(unprocessedResult, usingConserveMemory, ref tempFileStream);
                        }
                    }
                    else
                    {
                        // Since thread complete provisional results can take quite a while to get, add the result to teh mStepResults dictionary asap.  
                        this.mStepResults.Add(unprocessedResult.StepResultId, unprocessedResult);

                        //After adding the unprocessed step result to mStepResults,do any necessary to create the places in the report for new step results
                        if (unprocessedResult.StepResultType == StepResultType.CollectionStepResult)
                        {
                            CollectionStepResult.ProcessCollectionStepResult(ref unprocessedResult, ref newThreadSeqCallResults, usingConserveMemory, ref tempFileStream, reportSnippets, offsetAdjustment);
                        }
                    }
                }
                // Releases the capacity reserved above once the batch has been merged.
                this.mStepResults.TrimExcess();
                this.mUnprocessedStepResults.Clear();
            }

            // This is a live view of the sorted list, so it holds the results taken in above.
            IList<IStepResult> stepResults = this.mStepResults.Values;

            // Then go through every CollectionStepResult-derived object in mStepResults, the ones just taken in included, and call
            // ProcessNewStepResults recursively for the new step results added to it.
            for (int i = 0; i < stepResults.Count; i++)
            {
                IStepResult curStepResult = stepResults[i];
                if (StepResultType.CollectionStepResult == curStepResult.StepResultType)
                {
                    // Call CollectionStepResult::ProcessNewStepResults to process any new step results for the child step results of
                    // this CollectionStepResult object
                    ((CollectionStepResult)mStepResults[curStepResult.StepResultId]).ProcessNewStepResults(ref newThreadSeqCallResults, usingConserveMemory, ref tempFileStream, reportSnippets, offsetAdjustment);

                    if (((CollectionStepResult)mStepResults[curStepResult.StepResultId]).SeqCallMode == SequenceCallModeEnum.AsynchronousNewThreadSeqCall &&
                       ((CollectionStepResult)mStepResults[curStepResult.StepResultId]).mThreadCompleteProvisionalResultProcessed == true &&
                       ((CollectionStepResult)mStepResults[curStepResult.StepResultId]).mNewThreadSeqCallCompletedResult != null)
                    {
                        ((CollectionStepResult)mStepResults[curStepResult.StepResultId]).UpdateExisting(mStepResults[curStepResult.StepResultId], usingConserveMemory, ref tempFileStream);
                    }
                }
            }
        }


        /// <summary>
        /// If there are StepResult/CollectionStepResult objects inside mStepResults with mHasBeenProcessed == true, then remove them
        /// and return true if there are no more unprocessed objects remaining inside mStepResults AND this object isn't the 
        /// root object (i.e. MainSequence callback sequence call step result).
        /// </summary>
        internal bool RemoveProcessedStepResults(string[] reportSnippets, bool isMainSequenceStepResult, bool isProvisionalResult, CollectionStepResult stepResult)
        {
            // If this is the final call to OTFMidSequenceCallback or a OnStepEnd callback and we are called from MainSequence 
            // callback, then return false since we need to keep the step results around for OTFReportGenerator.GenerateReport 
            // to delete in RemoveAllProcessedStepResults.
            if (isMainSequenceStepResult && !isProvisionalResult)
            {
                return false;
            }

            if (mStepResults.Count == 0)
            {
                if (stepResult.IsProvisionalResult)
                {
                    return false;
                }
                else
                {
                    // return true if the sequence execution has been finished
                    return true;
                }
            }

            List<int> indicesToRemove = new List<int>(this.mStepResults.Count);

            bool isEntireSequenceProcessed = false;
            int curIndex = 0;

            int reportSubSectionIndex = GetReportSubSectionIndex(stepResult);

            foreach (KeyValuePair<int, IStepResult> tempStepResult in this.mStepResults)
            {
                IStepResult curStepResult = tempStepResult.Value;
                if (curStepResult.StepResultType == StepResultType.StepResult)
                {
                    if (curStepResult.HasBeenProcessed == true && (curStepResult.IsProvisionalResult == false))
                    {
                        indicesToRemove.Add(curIndex);
                    }
                }
                else
                {
                    CollectionStepResult curColStepResult = (CollectionStepResult)curStepResult;
                    // Nested collections are trimmed recursively, and a collection is removed only
                    // when all of its own children are gone.
                    if (curColStepResult.RemoveProcessedStepResults(reportSnippets, false, false))
                    {
                        indicesToRemove.Add(curIndex);
                    }
                }
                curIndex++;
            }

            bool addResultToNewThreadResults = stepResult.ShouldSaveResultsForNewThreadCall();
            // If the mStepResults.Count == indicesToRemove.Count, then the current CollectionStepResult object
            // can be removed from the parent.
            if (indicesToRemove.Count == this.mStepResults.Count)
            {
                // A provisional parent is never reported as finished, even when every child has
                // been removed.
                isEntireSequenceProcessed = !stepResult.IsProvisionalResult;

                //when removing all the processed results. Then delete all child subsections and keep the footer and header in the last subsection.  

                if (addResultToNewThreadResults)
                {
                    // Count is added twice here, so more capacity is reserved than the new results
                    // need.
                    stepResult.ChildNewThreadSequenceCallStepResults.Capacity = stepResult.ChildNewThreadSequenceCallStepResults.Count + (stepResult.ChildNewThreadSequenceCallStepResults.Count) + mStepResults.Count;
                    foreach (IStepResult curChildStepResult in mStepResults.Values)
                    {
                        if (curChildStepResult.StepResultType == StepResultType.StepResult)
                        {
                            stepResult.ChildNewThreadSequenceCallStepResults.Add(new StepResult((StepResult)curChildStepResult));
                        }
                        else
                        {
                            stepResult.ChildNewThreadSequenceCallStepResults.Add(new CollectionStepResult((CollectionStepResult)curChildStepResult));
                        }
                    }
                }

                this.mStepResults.Clear();

                // Only the first section and the last two sections are kept. This assumes at least
                // two sections exist whenever there is one: with exactly one, index Count - 2 is
                // -1.
                ReportSections stepRptSections = stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections;
                if (stepRptSections.Count > 0)
                {
                    ReportSection rs = stepRptSections[0];
                    ReportSection lastRs = stepRptSections[stepRptSections.Count - 1];
                    ReportSection secondtoLastRs = stepRptSections[stepRptSections.Count - 2];

                    stepRptSections.Clear();

                    if (!string.IsNullOrEmpty(reportSnippets[(int)ReportLocation.AfterBlockLevelChanges]) && string.IsNullOrEmpty(rs.Footer))
                    {
                        rs.Footer += Regex.Replace(reportSnippets[(int)ReportLocation.AfterBlockLevelChanges], "(?<!\r)\n", "\r\n");
                    }
                    stepRptSections.InsertExisting(rs, -1);
                    stepRptSections.InsertExisting(secondtoLastRs, -1);
                    stepRptSections.InsertExisting(lastRs, -1);
                    // New sections go in after the kept first section.
                    mNewStepsResultsStartIndex = 1;
                }

                // Set the mStepResultsRptSectionsUpdatedDueConserveMemory to true so that it knows that the report sections have been updated due to memory conservation.
                // Since we no longer store the step results in the CollectionStepResult object, if there were no steps inside this sequence call, we want to output
                // the step's report in the first subsection (same as the case where we use no memory conservation).
                mStepResultsRptSectionsUpdatedDueConserveMemory = true;
            }
            else
            {
                this.mNumStepResultsPersistedButNotRemoved = this.mStepResults.Count - indicesToRemove.Count;

                if (addResultToNewThreadResults)
                {
                    stepResult.ChildNewThreadSequenceCallStepResults.Capacity = stepResult.ChildNewThreadSequenceCallStepResults.Count + indicesToRemove.Count;
                }

                // Iterate backwards through list of indices to remove so that we are erasing the later indexed step results first 
                //(so that the stored indices remain valid)
                for (int i = indicesToRemove.Count - 1; i >= 0; i--)
                {
                    if (addResultToNewThreadResults)
                    {
                        if (this.mStepResults.Values[indicesToRemove[i]].StepResultType == StepResultType.StepResult)
                        {
                            if (!((StepResult)mStepResults.Values[indicesToRemove[i]]).mAddedToNewThreadResultList)
                            {
                                stepResult.ChildNewThreadSequenceCallStepResults.Add(new StepResult((StepResult)mStepResults.Values[indicesToRemove[i]]));
                                ((StepResult)mStepResults.Values[indicesToRemove[i]]).mAddedToNewThreadResultList = true;
                            }
                        }
                        else
                        {
                            if (!((CollectionStepResult)mStepResults.Values[indicesToRemove[i]]).mAddedToNewThreadResultList)
                            {
                                stepResult.ChildNewThreadSequenceCallStepResults.Add(new CollectionStepResult((CollectionStepResult)mStepResults.Values[indicesToRemove[i]]));
                                ((CollectionStepResult)mStepResults.Values[indicesToRemove[i]]).mAddedToNewThreadResultList = true;
                            }
                        }
                    }

                    // Each step uses three sections (before-step, its own section at
                    // ParentReportSectionIndex, after-step). Example: a step whose section is at
                    // index 8 clears indices 9 down to 7. These sections are emptied in place rather
                    // than removed, so the section indices of the remaining steps do not shift, while
                    // their positions in mStepResults do once earlier steps are removed.
                    int firstRSIndex = this.mStepResults.Values[indicesToRemove[i]].ParentReportSectionIndex + 1;
                    int lastRSIndex = firstRSIndex - 2;

                    // We need to clear the report sections from the subsection 1 of all the subsections of the loop 
                    ReportSections subReportSections = stepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections;
                    for (int i2 = firstRSIndex; i2 >= lastRSIndex; i2--)
                    {
                        subReportSections[i2].Body = string.Empty;
                        subReportSections[i2].Header = string.Empty;
                        subReportSections[i2].Footer = string.Empty;
                        subReportSections[i2].ReportSubsections.Clear();
                    }
                    this.mStepResults.RemoveAt(indicesToRemove[i]);
                }
            }



            return isEntireSequenceProcessed;
        }

        internal int Count
        {
            get { return this.mStepResults.Count; }
        }

        internal IList<IStepResult> Values
        {
            get { return this.mStepResults.Values; }
        }

        internal void Clear()
        {
            this.mStepResults.Clear();
        }

        internal bool HasAddedChildStepResults
        {
            get { return this.mHasAddedChildStepResults; }
        }
    }
}
