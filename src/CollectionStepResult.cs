/*
 * Keeps the result of a step that can hold other results, such as a sequence call, a wait step or
 * a remote call. Its child results sit in two groups, sequence-call children and post-action
 * children. The constructor reads TestStand result properties to pick a sequence call mode, and
 * that mode decides how later results are merged. When a completed result replaces a provisional
 * one, UpdateExisting rearranges the report sections and can set aside a new-thread call until its
 * thread-complete result arrives. UpdateReport_Internal writes this step's header into a temporary
 * report stream, then the children, then the footer, and it tracks byte offsets so later passes
 * can replace text in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using NationalInstruments.TestStand.Shared.TSDotNetLib;

using API = NationalInstruments.TestStand.Interop.API;


namespace JaltaVia
{
    public class CollectionStepResult : StepResult, IStepResult
    {  
        private static StepResultType mStepResultType = StepResultType.CollectionStepResult;
        /// <summary>
        /// Holds the child results of a finished new-thread call. UpdateExisting and the copy
        /// constructor fill it, and UpdateUsingNewThreadSeqCallStep moves it into the waiting
        /// step's sequence-call group.
        /// </summary>
        private List<IStepResult> mChildNewThreadSequenceCallStepResults = new List<IStepResult>();
        /// <summary>
        /// Stays -1 unless SetSeqCallMode reads AsyncId for a new-thread call or a wait step.
        /// ProcessCollectionStepResult uses it as the key into newThreadSeqCallResults.
        /// </summary>
        private int mAsyncID = -1;
        private int mThreadID;
        private bool mStepExecutionComplete = false;
        /// <summary>
        /// AddCriticalFailureStack fills this list from child results, and the copy constructor
        /// shares the same list object with the copy.
        /// </summary>
        private List<CriticalFailureStackEntry> mCriticalFailureStack = new List<CriticalFailureStackEntry>();
        /// <summary>
        /// Set only for a new-thread wait step whose TS container has SequenceCall.
        /// UpdateUsingNewThreadSeqCallStep merges nothing while it is false.
        /// </summary>
        private bool mHasSequenceCallProperty = false;
        private SequenceCallModeEnum mSeqCallMode = SequenceCallModeEnum.NotASequenceCall;

        /// <summary>
        /// Taken from the parent in the constructor, so every descendant of a new-thread call
        /// reports true from ShouldSaveResultsForNewThreadCall.
        /// </summary>
        private bool mSaveResultsForNewThread = false;
        internal string SavedReportSnippetForNewThreadResults = null;

        /// <summary>
        /// Becomes true once the thread-complete provisional result (or a forced clear) has been
        /// handled. Until then UpdateExisting sets new-thread call results aside instead of
        /// applying them.
        /// </summary>
        internal bool mThreadCompleteProvisionalResultProcessed = false;

        internal ChildStepResults mChildSequenceCallStepResults = new ChildStepResults(ChildResultTypeEnum.SequenceCallResults);
        internal ChildStepResults mChildPostActionStepResults = new ChildStepResults(ChildResultTypeEnum.PostActionResults);
        /// <summary>
        /// The new-thread call result that UpdateExisting set aside because it arrived before the
        /// thread-complete result.
        /// </summary>
        internal CollectionStepResult mNewThreadSeqCallCompletedResult = null;
        /// <summary>
        /// These offsets into the temporary stream stay -1 until the first UpdateReport_Internal
        /// pass. The header span and the footer span bracket the bytes written by the children.
        /// They belong to this class and are separate from the base StepResultStartFileOffset
        /// property.
        /// </summary>
        long mStepResultStartFileOffset = (-1);
        long mStepResultEndFileOffset = (-1);

        long mHeaderStartFileOffset = (-1);
        long mHeaderEndFileOffset = (-1);

        long mFooterStartFileOffset = (-1);
        long mFooterEndFileOffset = (-1);

        /// <summary>
        /// The class lists IStepResult again, so calls through that interface reach this hiding
        /// property and report CollectionStepResult. The type test in UpdateExisting relies on
        /// that. A StepResult-typed reference still sees StepResult.
        /// </summary>
        public new StepResultType StepResultType => mStepResultType;

        internal int AsyncID => mAsyncID;
        internal int ThreadID => mThreadID;
        internal SequenceCallModeEnum SeqCallMode => mSeqCallMode;

        /// <summary>
        /// For example, a SynchronousSeqCall child of an AsynchronousNewThreadSeqCall parent gets
        /// true through the flag inherited in the constructor.
        /// </summary>
        internal bool ShouldSaveResultsForNewThreadCall() { return mSeqCallMode == SequenceCallModeEnum.AsynchronousNewThreadSeqCall || mSaveResultsForNewThread; }
        internal List<IStepResult> ChildNewThreadSequenceCallStepResults => mChildNewThreadSequenceCallStepResults;
        internal List<CriticalFailureStackEntry> CriticalFailureStack => mCriticalFailureStack;

        internal bool HasCriticalFailureStack()
        {
            return (mCriticalFailureStack.Count > 0);
        }

        /// <summary>
        /// Appends the other result's entries. The source list is emptied only for synchronous and
        /// remote calls; in every other mode it keeps its entries.
        /// </summary>
        internal void AddCriticalFailureStack(ref CollectionStepResult stepResult)
        {
            mCriticalFailureStack.AddRange(stepResult.mCriticalFailureStack);
            if (stepResult.mSeqCallMode == SequenceCallModeEnum.SynchronousSeqCall || stepResult.mSeqCallMode == SequenceCallModeEnum.RemoteCall)
                stepResult.mCriticalFailureStack.Clear();
        }

        /// <summary>
        /// Sorts the result into one sequence call mode from four facts: whether the step is a
        /// sequence call, whether it is a wait step, whether AsyncMode exists and what it holds,
        /// and whether TS.Server or TS.ThreadComplete exists. For non-provisional synchronous
        /// calls, and for waits, thread-complete results and remote calls, it also marks execution
        /// complete.
        /// </summary>
        void SetSeqCallMode(API.Step step, API.PropertyObject result)
        {
            string stepType = String.Empty;
            bool isSeqCall = false;
            bool isThreadCompleteProvisionalResult = false;

            API.PropertyObject tsResult = result.GetPropertyObject("TS");

            if (step != null)
            {
                stepType = step.StepType.Name;
                isSeqCall = step.IsSequenceCall;
            }
            else
            isThreadCompleteProvisionalResult = tsResult.Exists("ThreadComplete");

            bool isRemoteCall = tsResult.Exists("Server");
            // With a null step, stepType stays empty, so a result without a step is never treated
            // as a wait step.
            bool isWaitStep = stepType.StartsWith("NI_Wait", StringComparison.OrdinalIgnoreCase);

            bool isAsyncStep = result.Exists("AsyncMode");
            // An AsyncMode that is present and true is mapped below to a new-thread mode. One that
            // is present and false is mapped to a new-execution mode.
            bool isAsyncCall = (isAsyncStep && result.GetValBoolean("AsyncMode"));

            // Example: a sequence call step with AsyncMode true, seen as a normal result, gives
            // isAsyncSeqCall, while the same step with AsyncMode false gives
            // isAsyncSeqCallOpenExecution.
            bool isSyncSeqCall = isSeqCall & !isAsyncStep & !isRemoteCall;
            bool isAsyncSeqCall = isSeqCall & isAsyncStep & isAsyncCall & !isThreadCompleteProvisionalResult;
            bool isAsyncSeqCallOpenExecution = isSeqCall & isAsyncStep & !isAsyncCall;

            bool isAsyncSeqCallWait = isWaitStep & isAsyncStep & isAsyncCall;
            bool isAsyncSeqCallWaitOpenExecution = isWaitStep & isAsyncStep & !isAsyncCall;

            // The first flag that holds wins, in this order. A sequence call with TS.Server and no
            // AsyncMode fails the synchronous test and ends up as RemoteCall.
            if (isSyncSeqCall)
            {
                mSeqCallMode = SequenceCallModeEnum.SynchronousSeqCall;
                // A provisional synchronous call is not marked complete; the completed result that
                // replaces it later is.
                if (!this.IsProvisionalResult)
                    mStepExecutionComplete = true;
            }
            else if (isAsyncSeqCall)
            {
                mSeqCallMode = SequenceCallModeEnum.AsynchronousNewThreadSeqCall;
                mAsyncID = (int)result.GetValNumber("AsyncId");
            }
            else if (isAsyncSeqCallOpenExecution)
            {
                mSeqCallMode = SequenceCallModeEnum.AsynchronousNewExecutionSeqCall;
            }
            else if (isAsyncSeqCallWait)
            {
                mSeqCallMode = SequenceCallModeEnum.AsynchronousNewThreadWait;
                mAsyncID = (int)result.GetValNumber("AsyncId");
                mStepExecutionComplete = true;
                // Only wait steps whose TS contains SequenceCall later pull in the new thread's
                // child results.
                mHasSequenceCallProperty = tsResult.Exists("SequenceCall");
            }
            else if (isAsyncSeqCallWaitOpenExecution)
            {
                mSeqCallMode = SequenceCallModeEnum.AsynchronousNewExecutionWait;
                mAsyncID = (int)result.GetValNumber("AsyncId");
                mStepExecutionComplete = true;
            }
            else if (isThreadCompleteProvisionalResult)
            {
                mSeqCallMode = SequenceCallModeEnum.AsynchronousThreadComplete;
                mStepExecutionComplete = true;
            }
            else if (isRemoteCall)
            {
                mSeqCallMode = SequenceCallModeEnum.RemoteCall;
                mStepExecutionComplete = true;
            }
            else
                mSeqCallMode = SequenceCallModeEnum.NotASequenceCall;
        }

        /// <summary>
        /// Only an AsynchronousNewThreadWait step whose AsyncID is already in the table does any
        /// work: it merges the finished thread's results into itself. Every other listed mode is a
        /// no-op. A mode not listed, such as AsynchronousThreadComplete, reaches the default and
        /// throws InvalidDataException.
        /// </summary>
        internal static void ProcessCollectionStepResult(ref IStepResult stepResultInterface, ref Hashtable newThreadSeqCallResults, bool usingConserveMemory, ref ReportFileStream tempFileStream, string[] reportSnippets, long offsetAdjustment)
        {
            CollectionStepResult seqCallResult = (CollectionStepResult)stepResultInterface;
            switch (seqCallResult.mSeqCallMode)
            {
                case SequenceCallModeEnum.AsynchronousNewThreadWait:
                    // If no finished new-thread result is stored under this AsyncID, the wait step
                    // is handled like a plain result.
                    if (newThreadSeqCallResults.ContainsKey(seqCallResult.AsyncID))
                        seqCallResult.UpdateUsingNewThreadSeqCallStep((CollectionStepResult)newThreadSeqCallResults[seqCallResult.AsyncID], ref newThreadSeqCallResults, usingConserveMemory, ref tempFileStream, reportSnippets, offsetAdjustment);
                    else
                        goto case SequenceCallModeEnum.NotASequenceCall;
                    break;

                case SequenceCallModeEnum.NotASequenceCall:
                case SequenceCallModeEnum.SynchronousSeqCall:
                case SequenceCallModeEnum.AsynchronousNewThreadSeqCall:
                case SequenceCallModeEnum.AsynchronousNewExecutionSeqCall:
                case SequenceCallModeEnum.AsynchronousNewExecutionWait:
                case SequenceCallModeEnum.RemoteCall:
                    break;

                default:
                    throw new InvalidDataException("Sequence Call Mode is not support");
            }
        }

        /// <summary>
        /// Brings the child results of a finished new-thread call into this wait step, then
        /// processes them along with any other new children. In conserve-memory mode, report text
        /// is appended to the first subsection's header. Otherwise the result objects themselves
        /// are moved.
        /// </summary>
        private void UpdateUsingNewThreadSeqCallStep(CollectionStepResult newThreadStepResult, ref Hashtable newThreadSeqCallResults, bool usingConserveMemory, ref ReportFileStream tempFileStream, string[] reportSnippets, long offsetAdjustment)
        {
            if (mHasSequenceCallProperty)
            {
                if (usingConserveMemory)
                {
                    if (StepReportSection.ReportSubsections.Count > 0 )
                    {
                        // The saved snippet is used when there is one. Otherwise the snippet is
                        // built from the temporary stream using the count of collected new-thread
                        // children.
                        if (String.IsNullOrEmpty(newThreadStepResult.SavedReportSnippetForNewThreadResults))
                            StepReportSection.ReportSubsections[0].Header += newThreadStepResult.mChildSequenceCallStepResults.GetNewThreadReportSnippet(ref tempFileStream, newThreadStepResult.mChildNewThreadSequenceCallStepResults.Count, reportSnippets, offsetAdjustment);
                        else
                            StepReportSection.ReportSubsections[0].Header += newThreadStepResult.SavedReportSnippetForNewThreadResults;
                        // The body is emptied once the snippet has been appended to the header.
                        StepReportSection.ReportSubsections[0].Body = String.Empty;
                    }
                }
                else
                {
                    // The new-thread results are appended after any unprocessed children already
                    // queued, and the source list is emptied so they are not moved twice.
                    mChildSequenceCallStepResults.UnprocessedStepResults.Capacity = newThreadStepResult.mChildNewThreadSequenceCallStepResults.Capacity;
                    mChildSequenceCallStepResults.UnprocessedStepResults.InsertRange(mChildSequenceCallStepResults.UnprocessedStepResults.Count, newThreadStepResult.mChildNewThreadSequenceCallStepResults);
                    newThreadStepResult.mChildNewThreadSequenceCallStepResults.Clear();
                }
                // Runs in both modes, so sequence-call and then post-action children are processed
                // after the merge.
                ProcessNewStepResults(ref newThreadSeqCallResults, usingConserveMemory, ref tempFileStream, reportSnippets, offsetAdjustment);
            }
        }

        /// <summary>
        /// Applies a set-aside new-thread call result when no thread-complete result will come to
        /// release it.
        /// </summary>
        internal void ForceClearNewThreadSeqCallResults(ref ReportFileStream tempFileStream, bool usingConserveMemory)
        {
            if (mNewThreadSeqCallCompletedResult != null)
            {
                //When there are threads still running when a TS is closed then we will never get 
                mThreadCompleteProvisionalResultProcessed = true;
                UpdateExisting(mNewThreadSeqCallCompletedResult, usingConserveMemory, ref tempFileStream);
            }
        }

        /// <summary>
        /// Merges a newer result for the same step into this one. It handles ordering between
        /// new-thread call results and thread-complete results, moves already-written child report
        /// sections into the newer result's section tree, and then lets the base take the newer
        /// section.
        /// </summary>
        internal void UpdateExisting(IStepResult updatedStepResultI, bool usingConserveMemory, ref ReportFileStream tempFileStream)
        {

            CollectionStepResult updatedStepResult = (CollectionStepResult)updatedStepResultI;


            //if this seq call step has a new thread that hasn't been closed yet then set it aside until the report has been updated with the results from the thread
            if (updatedStepResult.mSeqCallMode == SequenceCallModeEnum.AsynchronousNewThreadSeqCall && !mThreadCompleteProvisionalResultProcessed)
            {
                mNewThreadSeqCallCompletedResult = updatedStepResult;
                return;
            }

            bool processCallbackSteps = true;

            //if the updated step result is the thread complete provisional result then just processed the child step
            if (updatedStepResult.mSeqCallMode == SequenceCallModeEnum.AsynchronousThreadComplete)
            {
                mThreadCompleteProvisionalResultProcessed = true;
                processCallbackSteps = false;
            }
            else
            // if the updated step result is the completed results of a new thread then combined results with mNewThreadSeqCallCompletedResult results
            if (updatedStepResult.mSeqCallMode == SequenceCallModeEnum.AsynchronousNewThreadSeqCall && mThreadCompleteProvisionalResultProcessed)
            {
                mThreadCompleteProvisionalResultProcessed = true;
                if (mNewThreadSeqCallCompletedResult != null)
                {
                    updatedStepResult = mNewThreadSeqCallCompletedResult;
                    mNewThreadSeqCallCompletedResult = null;
                }
            }

            if (processCallbackSteps)
            {
                // Both counts are read before anything is moved, and the branches below use them
                // to choose which subsections to touch.
                bool callbackOBJsAdded = (mChildSequenceCallStepResults.Count > 0);
                bool postActionCallbackOBJsAdded = (mChildPostActionStepResults.Count > 0);

                //New thread OBJs existing using use conserve memory
                //Need to merge the temp child results into a new list
                if (updatedStepResult.mSeqCallMode == SequenceCallModeEnum.AsynchronousNewThreadSeqCall && !updatedStepResult.IsProvisionalResult)
                {
                    //Only merge if there are child step result OTF records
                    if (callbackOBJsAdded)
                    {
                        // Capacity is reserved for the existing entries plus both child lists.
                        // Each processed child is copied through its own copy constructor, so the
                        // snapshot survives the Clear that follows.
                        mChildNewThreadSequenceCallStepResults.Capacity = mChildNewThreadSequenceCallStepResults.Count + mChildSequenceCallStepResults.Count + mChildSequenceCallStepResults.UnprocessedStepResults.Count;
                        foreach (IStepResult stepResultI in mChildSequenceCallStepResults.Values)
                        {
                            // Relies on StepResultType read through IStepResult, which reports
                            // CollectionStepResult for collection results.
                            if (stepResultI.StepResultType == StepResultType.StepResult)
                                mChildNewThreadSequenceCallStepResults.Add(new StepResult((StepResult)stepResultI));
                            else
                                mChildNewThreadSequenceCallStepResults.Add(new CollectionStepResult((CollectionStepResult)stepResultI));
                        }
                        mChildSequenceCallStepResults.Clear();
                    }
                    //These unprocessed results don't require any updating because they haven't been through UpdateReport yet
                    if (mChildSequenceCallStepResults.UnprocessedStepResults.Count > 0)
                    {
                        mChildNewThreadSequenceCallStepResults.InsertRange(mChildNewThreadSequenceCallStepResults.Count, mChildSequenceCallStepResults.UnprocessedStepResults);
                        mChildSequenceCallStepResults.UnprocessedStepResults.Clear();
                    }
                    // After the snapshot, the sequence-call group no longer owns any rewritten
                    // report sections.
                    mChildSequenceCallStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory = false;
                }

                else
                {
                    // Subsection 0 holds the sequence-call group. Its existing child sections are
                    // moved under the newer result's subsection 0, and the body is dropped when
                    // anything was moved.
                    if (callbackOBJsAdded || mChildSequenceCallStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory)
                    {
                        int reportSubsectionIndex = 0;

                        API.ReportSection tempStepResultRptSection = updatedStepResult.StepReportSection.ReportSubsections[reportSubsectionIndex];
                        API.ReportSection tempRptSection = StepReportSection.ReportSubsections[reportSubsectionIndex];
                        for (int n = 0; n < tempRptSection.ReportSubsections.Count; n++)
                        {
                            tempStepResultRptSection.ReportSubsections.InsertExisting(tempRptSection.ReportSubsections[n], -1);
                        }
                        if (tempRptSection.ReportSubsections.Count > 0)
                            tempStepResultRptSection.Body = String.Empty;

                        if (tempStepResultRptSection.ReportSubsections.Count > 0)
                        {
                            // Example: with three child sections, the header text becomes section
                            // 0's body and the footer text becomes section 2's body, and the outer
                            // header and footer are emptied so the text is not written twice.
                            tempStepResultRptSection.ReportSubsections[0].Body = tempStepResultRptSection.Header;
                            tempStepResultRptSection.ReportSubsections[(tempStepResultRptSection.ReportSubsections.Count - 1)].Body = tempStepResultRptSection.Footer;
                            tempStepResultRptSection.Header = String.Empty;
                            tempStepResultRptSection.Footer = String.Empty;
                            if (mChildSequenceCallStepResults.Count > 0)
                                mChildSequenceCallStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory = false;
                        }
                    }

                    if (postActionCallbackOBJsAdded || mChildPostActionStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory)
                    {
                        // Post-action children use subsection 1, or subsection 0 when there is no
                        // sequence-call group to occupy it.
                        int reportSubsectionIndex = 1;
                        if (!callbackOBJsAdded && !mChildSequenceCallStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory)
                            reportSubsectionIndex = reportSubsectionIndex - 1;

                        API.ReportSection tempStepResultReportSection = updatedStepResult.StepReportSection.ReportSubsections[reportSubsectionIndex];
                        API.ReportSection tmpReportSection = StepReportSection.ReportSubsections[reportSubsectionIndex];
                        for (int n = 0; n < tmpReportSection.ReportSubsections.Count; n++)
                        {
                            tempStepResultReportSection.ReportSubsections.InsertExisting(tmpReportSection.ReportSubsections[n], -1);
                        }
                        if (tmpReportSection.ReportSubsections.Count > 0)
                            tempStepResultReportSection.Body = String.Empty;

                        if (tempStepResultReportSection.ReportSubsections.Count > 0)
                        {
                            tempStepResultReportSection.ReportSubsections[0].Body = tempStepResultReportSection.Header;
                            tempStepResultReportSection.ReportSubsections[(tempStepResultReportSection.ReportSubsections.Count - 1)].Body = tempStepResultReportSection.Footer;
                            tempStepResultReportSection.Header = String.Empty;
                            tempStepResultReportSection.Footer = String.Empty;
                            if (mChildPostActionStepResults.Count > 0)
                                mChildPostActionStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory = false;
                        }
                    }
                    // Reached when no children are present and neither group was rewritten for
                    // conserve memory.
                    if (!callbackOBJsAdded && !postActionCallbackOBJsAdded && !mChildSequenceCallStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory && !mChildPostActionStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory)
                    {
                        // Reached only if children were added at some earlier point.
                        if (mChildSequenceCallStepResults.HasAddedChildStepResults || mChildPostActionStepResults.HasAddedChildStepResults)
                        {
                            foreach (API.ReportSection tempRptSection in updatedStepResult.StepReportSection.ReportSubsections)
                            {
                                if (tempRptSection.ReportSubsections.Count == 0)
                                {
                                    // Each subsection without children gets two subsections
                                    // carrying its header and footer, and its own header, footer
                                    // and body are emptied.
                                    tempRptSection.ReportSubsections.Insert(-1, "", tempRptSection.Header, "");
                                    tempRptSection.ReportSubsections.Insert(-1, "", tempRptSection.Footer, "");
                                    tempRptSection.Header = String.Empty;
                                    tempRptSection.Footer = String.Empty;
                                    tempRptSection.Body = String.Empty;
                                }
                            }
                            // With no subsections at all, both groups are marked as no longer
                            // rewritten.
                            if (updatedStepResult.StepReportSection.ReportSubsections.Count == 0)
                            {
                                mChildSequenceCallStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory = false;
                                mChildPostActionStepResults.mStepResultsRptSectionsUpdatedDueConserveMemory = false;
                            }
                        }
                    }
                }
                // The base takes the newer section and provisional flag, and it sets
                // ReplaceExistingResult if this result was already written.
                base.UpdateExisting(updatedStepResult, usingConserveMemory, ref tempFileStream);
            }
        }

        /// <summary>
        /// Routes a child to the queue named by the callback. Any name other than "SequenceCall" or
        /// "PostAction" is ignored.
        /// </summary>
        internal void AddChildStepResult(IStepResult stepResultInterface, string callbackName)
        {
            if (callbackName == "SequenceCall")
                mChildSequenceCallStepResults.UnprocessedStepResults.Add(stepResultInterface);
            else
                if (callbackName == "PostAction")
                mChildPostActionStepResults.UnprocessedStepResults.Add(stepResultInterface);
        }

        /// <summary>
        /// The base constructor runs first, so IsProvisionalResult is already set when
        /// SetSeqCallMode reads it.
        /// </summary>
        internal CollectionStepResult(CollectionStepResult parentStepResult, API.Step step, API.PropertyObject result, API.ReportSection stepResultReportSection, int threadID, bool isProvisionalResult, string initialIndentation) :
        base(parentStepResult, step, result, stepResultReportSection, isProvisionalResult, initialIndentation)
        {
            // Stores the thread number without its sign; for example -3 and 3 both give 3.
            mThreadID = (threadID > 0) ? threadID : -threadID;

            if (parentStepResult != null)
                mSaveResultsForNewThread = parentStepResult.ShouldSaveResultsForNewThreadCall();

            SetSeqCallMode(step, result);
        }

        /// <summary>
        /// Builds the snapshot copy used when merging new-thread results. mSaveResultsForNewThread,
        /// mHasSequenceCallProperty and the file offsets keep their defaults in the copy.
        /// </summary>
        internal CollectionStepResult(CollectionStepResult originalStepResult) : base(originalStepResult)
        {
            mThreadID = originalStepResult.mThreadID;
            mSeqCallMode = originalStepResult.mSeqCallMode;
            mStepExecutionComplete = originalStepResult.mStepExecutionComplete;
            mAsyncID = originalStepResult.mAsyncID;
            // The list object is shared, so entries added or cleared through either result show in
            // both.
            mCriticalFailureStack = originalStepResult.mCriticalFailureStack;
            mChildNewThreadSequenceCallStepResults.Capacity = originalStepResult.mChildSequenceCallStepResults.Count;
            // The copy's new-thread list starts with the original's processed sequence-call
            // children; unprocessed ones are not included.
            mChildNewThreadSequenceCallStepResults.InsertRange(0, originalStepResult.mChildSequenceCallStepResults.Values);
        }

        /// <summary>
        /// Sequence-call children are processed before post-action children.
        /// </summary>
        internal void ProcessNewStepResults(ref Hashtable newThreadSeqCallResults, bool usingConserveMemory, ref ReportFileStream tempFileStream, string[] reportSnippets, long offsetAdjustment)
        {
            mChildSequenceCallStepResults.ProcessNewStepResults(ref newThreadSeqCallResults, usingConserveMemory, ref tempFileStream, reportSnippets, offsetAdjustment);
            mChildPostActionStepResults.ProcessNewStepResults(ref newThreadSeqCallResults, usingConserveMemory, ref tempFileStream, reportSnippets, offsetAdjustment);
        }

        /// <summary>
        /// The &amp;&amp; stops early, so the post-action group is asked only when the
        /// sequence-call group returns true. The result is true only when both groups return true.
        /// </summary>
        internal bool RemoveProcessedStepResults(string[] reportSnippets, bool isMainSequenceStepResult, bool isProvisionalResult)
        {
            return mChildSequenceCallStepResults.RemoveProcessedStepResults(reportSnippets, isMainSequenceStepResult, isProvisionalResult, this) &&
            mChildPostActionStepResults.RemoveProcessedStepResults(reportSnippets, isMainSequenceStepResult, isProvisionalResult, this);
        }

        /// <summary>
        /// Entry point for a top-level result: it has no parent section, starts at subsection 0 and
        /// child index 0, and the caller's initFileOffset is advanced to the end of what was
        /// written.
        /// </summary>
        internal long UpdateReport(API.SequenceContext seqContext, bool usingConserveMemory, ref ReportFileStream tempFileStream, string[] reportSnippets, ref long initFileOffset, long offsetAdjustment)
        {

            int reportSubSectionIndex = 0;
            int newStepsResultsStartIndex = 0;
            bool addedClosingBlockLevel = false;
            return UpdateReport_Internal(seqContext, usingConserveMemory, ref tempFileStream, reportSnippets, ref initFileOffset, offsetAdjustment, null, reportSubSectionIndex, ref newStepsResultsStartIndex, ref addedClosingBlockLevel);

        }

        /// <summary>
        /// Writes or refreshes this result in the temporary stream at initFileOffset: header, then
        /// sequence-call children, then post-action children, then footer. It returns the running
        /// count of bytes by which later stored offsets must shift, and on return initFileOffset
        /// points just past this result's footer.
        /// </summary>
        internal long UpdateReport_Internal(API.SequenceContext seqContext, bool usingConserveMemory, ref ReportFileStream tempFileStream, string[] reportSnippets, ref long initFileOffset, long initOffsetAdjustment, CollectionStepResult parentStepResult, int reportSubSectionIndex, ref int newStepsResultsStartIndex, ref bool addedClosingBlockLevel)
        {

            long fileOffset = initFileOffset;
            long offsetAdjustment = initOffsetAdjustment;

            if (!HasBeenProcessed)
            {
                // First pass: the header is inserted at the current position and its span is
                // recorded.
                mStepResultStartFileOffset = fileOffset;

                mHeaderStartFileOffset = fileOffset;
                // Lone line feeds become CRLF while existing CRLF pairs are kept; for example
                // "a\nb\r\n" is written as "a\r\nb\r\n".
                fileOffset += tempFileStream.Insert(fileOffset, Regex.Replace(StepReportSection.Header, @"(?<!\r)\n", "\r\n"));
                mHeaderEndFileOffset = fileOffset;
                // Example: a 40-byte header inserted at offset 100 ends at 140 and adds 40 to the
                // adjustment passed on.
                offsetAdjustment = offsetAdjustment + mHeaderEndFileOffset - mHeaderStartFileOffset;

                if (parentStepResult != null)
                {
                    // The parent's chosen subsection takes this section at the next free index,
                    // and the index is recorded for later in-place replacement.
                    parentStepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.InsertExisting(StepReportSection, newStepsResultsStartIndex);
                    ParentReportSectionIndex = newStepsResultsStartIndex;
                    newStepsResultsStartIndex++;
                }
            }
            else
            {
                //if this step result has been processed then it means the pass has moved all the way to the last step result for a step in the rpt file
                //subsequent steps may have a smaller rpt snippet and the input file stream may need ot have data removed

                mStepResultStartFileOffset += offsetAdjustment;

                // Later pass: the stored offsets were taken before earlier results grew or shrank,
                // so they are first shifted by the adjustment accumulated so far.
                mHeaderStartFileOffset += offsetAdjustment;
                mHeaderEndFileOffset += offsetAdjustment;

                if (ReplaceExistingResult)
                {
                    // Example: an old header of 40 bytes replaced by 55 bytes moves the header end
                    // 15 bytes further and adds 15 to the adjustment for everything after it.
                    var oldStepResultLength = (mHeaderEndFileOffset - mHeaderStartFileOffset);
                    var newStepResultLength = tempFileStream.Replace(mHeaderStartFileOffset, oldStepResultLength, Regex.Replace(StepReportSection.Header, @"(?<!\r)\n", "\r\n"));
                    mHeaderEndFileOffset = mHeaderStartFileOffset + newStepResultLength;
                    offsetAdjustment += (newStepResultLength - oldStepResultLength);

                    if (parentStepResult != null)
                    {
                        // Inserting at the recorded index pushes the old section to index+1, and
                        // that old section is then removed.
                        parentStepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.InsertExisting(StepReportSection, ParentReportSectionIndex);
                        parentStepResult.StepReportSection.ReportSubsections[reportSubSectionIndex].ReportSubsections.Remove(ParentReportSectionIndex + 1);
                    }
                }
                // Children continue right after the header whether or not it was rewritten.
                fileOffset = mHeaderEndFileOffset;
            }


            // Children write between header and footer, advance fileOffset by reference and return
            // the updated adjustment.
            offsetAdjustment = mChildSequenceCallStepResults.UpdateReport_Internal(seqContext, usingConserveMemory, ref tempFileStream, reportSnippets, ref fileOffset, offsetAdjustment, this, parentStepResult, ref newStepsResultsStartIndex, ref addedClosingBlockLevel);

            // The post-action group is skipped when empty.
            if (mChildPostActionStepResults.Count > 0)
                offsetAdjustment = mChildPostActionStepResults.UpdateReport_Internal(seqContext, usingConserveMemory, ref tempFileStream, reportSnippets, ref fileOffset, offsetAdjustment, this, parentStepResult, ref newStepsResultsStartIndex, ref addedClosingBlockLevel);


            if (!HasBeenProcessed)
            {
                // The footer goes at wherever the children left fileOffset, and this span closes
                // the whole step result.
                mFooterStartFileOffset = fileOffset;
                fileOffset += tempFileStream.Insert(fileOffset, Regex.Replace(StepReportSection.Footer, @"(?<!\r)\n", "\r\n"));
                mFooterEndFileOffset = fileOffset;
                mStepResultEndFileOffset = fileOffset;
                offsetAdjustment = offsetAdjustment + mFooterEndFileOffset - mFooterStartFileOffset;
                // Set only after the footer is written, so a result becomes processed only once
                // both its header and its footer are in the stream.
                HasBeenProcessed = true;
            }
            else
            {
                // The footer offsets are shifted by the full adjustment, which now includes any
                // change made in the header and in the children.
                mFooterStartFileOffset += offsetAdjustment;
                mFooterEndFileOffset += offsetAdjustment;
                mStepResultEndFileOffset += offsetAdjustment;

                if (ReplaceExistingResult)
                {
                    var oldStepResultLength = (mFooterEndFileOffset - mFooterStartFileOffset);
                    var newStepResultLength = tempFileStream.Replace(mFooterStartFileOffset, oldStepResultLength, Regex.Replace(StepReportSection.Footer, @"(?<!\r)\n", "\r\n"));
                    offsetAdjustment = offsetAdjustment + newStepResultLength - oldStepResultLength;
                    mFooterEndFileOffset = mFooterStartFileOffset + newStepResultLength;
                    mStepResultEndFileOffset = mFooterEndFileOffset;

                    // Cleared only after the footer, so a single pass replaces both the header and
                    // the footer.
                    ReplaceExistingResult = false;
                }
                fileOffset = mFooterEndFileOffset;
            }

            // The stream is flushed on every pass before the end position is returned by
            // reference.
            tempFileStream.Flush();
            initFileOffset = fileOffset;
            return offsetAdjustment;
        }
    }
}
