/*
 * Builds a TestStand report on the fly: results passed in from SequenceCall and PostAction
 * callbacks are gathered into a tree of collection step results rooted at the MainSequence
 * callback result, and that tree is rendered into a temporary report file that is rewritten in
 * place between a header region and a footer region on each pass. NewUUT must come first for each
 * UUT, because it resets all state and opens the temporary file stream that GenerateReport and
 * SaveReport write to and read from. ProcessResults is then fed batches of results and returns a
 * running result count, GetChildResultsMask tells the caller which results have pending child
 * output, GenerateReport writes header, body and footer, and SaveReport copies or moves the
 * temporary file to its final path. While memory is not being conserved, the chain of steps behind
 * the first sequence failure is also recorded and copied into a TestStand property array after
 * every batch.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NationalInstruments.TestStand.Interop.API;
using Tss = NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Shared.TSDotNetLib;
using NationalInstruments.TestStand.Utility;

namespace JaltaVia
{
    //Helper class to auto suspend report refresh
    class AutoSuspendReportRefresh : IDisposable
    {
        /// <summary>
        /// The report whose refresh is suspended for this object's lifetime; it is set to null once
        /// refresh is resumed, so a second Dispose from the finalizer or a repeated call does
        /// nothing.
        /// </summary>
        private Report mReport;

        /// <summary>
        /// Keeps instances from being built without a sequence context, so every instance is tied
        /// to that context's report.
        /// </summary>
        private AutoSuspendReportRefresh()
        {
        }

        public AutoSuspendReportRefresh(SequenceContext seqContext)
        {
            mReport = seqContext.Report;

            // When the context has no report nothing is suspended, and Dispose later has nothing
            // to resume.
            if (mReport != null)
            {
                mReport.SuspendReportRefresh = true;
            }
        }

        /// <summary>
        /// Resumes refresh if the object is collected without having been disposed.
        /// </summary>
        ~AutoSuspendReportRefresh()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (mReport != null)
            {
                // Any error while resuming is swallowed, so disposal cannot throw out of a using
                // block or on the finalizer thread; the finally block drops the report reference
                // either way.
                try
                {
                    mReport.SuspendReportRefresh = false;
                }
                catch
                { }
                finally
                {
                    mReport = null;
                }
            }

            // After refresh has been resumed the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }
    }

    //Main Class that generates the report
    public class OTFRptGenerator : IDisposable
    {
        /// <summary>
        /// Lookup option flags passed with every GetValInterfaceByOffset call on the steps and
        /// results arrays.
        /// </summary>
        private const int InterfaceLookupOptions = 0x400;

        /// <summary>
        /// Maps a result's TS.Id to its CollectionStepResult for the main sequence result and every
        /// step with sequence call, post action, async mode or loop data; ProcessResults finds the
        /// parent of each incoming result here by its parent step id.
        /// </summary>
        private Hashtable mCollectionStepResults = new Hashtable();
        /// <summary>
        /// Maps the AsyncId of a new-thread sequence call to its CollectionStepResult;
        /// ProcessResults looks entries up with the current thread id for ThreadComplete results,
        /// and GetChildResultsMask with a wait step's AsyncId.
        /// </summary>
        private Hashtable mCollectionStepNewThreadSeqCallResults = new Hashtable();

        /// <summary>
        /// One snippet per ReportLocation value, indexed by the enum cast to int; the ReportStart
        /// snippet is put before the header and the ReportEnd snippet after the footer.
        /// </summary>
        private string[] mReportSnippets;
        /// <summary>
        /// Root of the result tree, built from the first "MainSequence Callback" result of the UUT.
        /// </summary>
        CollectionStepResult mMainSequenceCallStepResult;
        /// <summary>
        /// A later MainSequence callback result, held until GenerateReport merges it into the root
        /// with UpdateExisting.
        /// </summary>
        CollectionStepResult mUnProcessedMainSequenceCallResult;
        bool mConserveMemory;
        string mReportFilePath;
        string mTempReportFilePath;
        /// <summary>
        /// Snapshot of mMaxThreadID taken when the root is built; ProcessResults ignores callbacks
        /// from threads other than the main one whose id is at or below it.
        /// </summary>
        int mBaseThreadID;
        /// <summary>
        /// Highest thread id seen on a collection step result that reached the tree.
        /// </summary>
        int mMaxThreadID;
        /// <summary>
        /// Header and footer text last written to the temporary file, compared so unchanged text is
        /// not rewritten.
        /// </summary>
        string mSavedReportHeader;
        string mSavedReportFooter;
        NationalInstruments.TestStand.Shared.TSDotNetLib.ReportFileStream mTempFileStream;
        /// <summary>
        /// Running count of non-provisional results, returned by ProcessResults.
        /// </summary>
        int mNumofResults;
        /// <summary>
        /// Byte offset in the temporary file where the header ends; zero means no header has been
        /// written yet.
        /// </summary>
        long mHeaderEndOffset;
        /// <summary>
        /// Byte offset where the footer starts; zero means the footer has not been placed yet.
        /// </summary>
        long mFooterStartOffset;

        /// <summary>
        /// Dispose(false) touches no managed objects, because during finalization they may already
        /// have been finalized.
        /// </summary>
        ~OTFRptGenerator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only acts when a stream exists: closes it and deletes the temporary file if its path is
        /// still set. SaveReport's move branch clears the path first, so the moved report file is
        /// not deleted here.
        /// </summary>
        private void ClearAndDeleteTempFileVars()
        {
            if (mTempFileStream != null)
            {
                mTempFileStream.Close();

                if (!String.IsNullOrEmpty(mTempReportFilePath))
                {
                    File.Delete(mTempReportFilePath);
                    mTempReportFilePath = String.Empty;
                }
            }
        }

        /// <summary>
        /// Only the disposing path releases the temporary stream and deletes the temporary file.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free managed resources
                if (mTempFileStream != null)
                {
                    mTempFileStream.Dispose();
                }

                ClearAndDeleteTempFileVars();
            }
        }

        /// <summary>
        /// Sizes the TestStand array to the number of entries in the root's critical failure stack,
        /// then fills element i from entry i in the same order, outermost step first.
        /// </summary>
        private void UpdateCriticalFailureStackInfo(ref Tss.PropertyObject criticalFailureStack)
        {
            criticalFailureStack.SetNumElements(mMainSequenceCallStepResult.CriticalFailureStack.Count, 0);
            List<CriticalFailureStackEntry> criticalFailureResults = mMainSequenceCallStepResult.CriticalFailureStack;
            for (int i = 0; i < criticalFailureResults.Count; i++)
            {
                criticalFailureResults[i].PopulateCriticalFailureInfo(criticalFailureStack.GetPropertyObjectByOffset(i, 0));
            }
        }

        /// <summary>
        /// Adds an entry for the failing step, then, if it is a collection step, extends the stack
        /// below it. Synchronous and new-thread-wait calls copy the child's already gathered stack,
        /// while new-execution-wait and remote calls are read from the TestStand result tree under
        /// TS.SequenceCall. Any other call mode adds nothing more.
        /// </summary>
        private void GenerateCriticalFailureStackInfo(CollectionStepResult parentStepResult, IStepResult stepResultInterface, Tss.PropertyObject tsResultContainer)
        {
            parentStepResult.CriticalFailureStack.Add(new CriticalFailureStackEntry(stepResultInterface));
            if (stepResultInterface.StepResultType == StepResultType.CollectionStepResult)
            {
                CollectionStepResult subSequenceCallStepResult = (CollectionStepResult)stepResultInterface;
                switch (subSequenceCallStepResult.SeqCallMode)
                {
                    case SequenceCallModeEnum.SynchronousSeqCall:
                    case SequenceCallModeEnum.AsynchronousNewThreadWait:
                        if (subSequenceCallStepResult.HasCriticalFailureStack())
                        {
                            parentStepResult.AddCriticalFailureStack(ref subSequenceCallStepResult);
                        }
                        break;
                    case SequenceCallModeEnum.AsynchronousNewExecutionSeqCall:
                    case SequenceCallModeEnum.AsynchronousNewExecutionWait:
                    case SequenceCallModeEnum.RemoteCall:
                        if (tsResultContainer.Exists("SequenceCall", 0))
                        {
                            AddCriticalFailureEntries(ref parentStepResult, tsResultContainer.GetPropertyObject("SequenceCall", 0));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Follows only the first result per level whose StepCausedSequenceFailure is true, adds an
        /// entry for it and descends into its SequenceCall. For example, if result 2 of a list
        /// fails and its call's result 0 fails with no SequenceCall of its own, two entries are
        /// added: the outer step, then the inner one.
        /// </summary>
        private void AddCriticalFailureEntries(ref CollectionStepResult parentStepResult, PropertyObject sequenceCallContainer)
        {
            if (!sequenceCallContainer.Exists("ResultList", 0))
            {
                return;//no error to add
            }
            PropertyObject resultList = sequenceCallContainer.GetPropertyObject("ResultList", 0);
            // The result count comes from the size of the first array dimension.
            int numResults = resultList.Type.ArrayDimensions.GetDimensionsSizes()[0];
            for (int i = 0; i < numResults; i++)
            {
                PropertyObject tsResultContainer = resultList.GetPropertyObjectByOffset(i, 0).GetPropertyObject("TS", 0);
                if (tsResultContainer.Exists("StepCausedSequenceFailure", 0) && tsResultContainer.GetValBoolean("StepCausedSequenceFailure", 0))
                {
                    parentStepResult.CriticalFailureStack.Add(new CriticalFailureStackEntry(tsResultContainer, sequenceCallContainer));
                    if (!tsResultContainer.Exists("SequenceCall", 0))
                    {
                        // A failing step with no sequence call is the innermost cause, so the walk
                        // ends here.
                        break; // last entry in the stack so nothing more to parse
                    }
                    else
                    {
                        AddCriticalFailureEntries(ref parentStepResult, tsResultContainer.GetPropertyObject("SequenceCall", 0));
                        // Returning stops the outer loop from looking for further failing steps at
                        // this level.
                        return; // Last entry will get parsed as part of earlier called AddCriticalFailureEntries
                    }
                }
            }
        }

        /// <summary>
        /// Produces one flag word per result. A result whose TS.Id is a known collection step is
        /// flagged for pending child sequence call results and pending post-action results, each as
        /// its own flag. A wait step in async mode is flagged through the new-thread call
        /// registered under its AsyncId. COM errors are reported through the ref parameters and
        /// swallowed, while other errors are reported and rethrown.
        /// </summary>
        [CLSCompliant(false)]
        public void GetChildResultsMask(PropertyObject results, ref int[] childResultsMask, ref String errorMessage, ref double errorCode, ref bool errorOccurred)
        {
            try
            {
                int numberOfResults = results.GetNumElements();
                // A fresh array of zeros, so results matching neither case carry no flags.
                childResultsMask = new int[numberOfResults];
                for (int i = 0; i < numberOfResults; i++)
                {
                    PropertyObject resultObj = (PropertyObject)results.GetValInterfaceByOffset(i, InterfaceLookupOptions);
                    PropertyObject tsResultContainerPassed = resultObj.GetPropertyObject("TS", 0);
                    int stepIdPassed = (int)tsResultContainerPassed.GetValNumber("Id", 0);
                    if (mCollectionStepResults.Contains(stepIdPassed))
                    {
                        CollectionStepResult collectionStepToUpdate = (CollectionStepResult)mCollectionStepResults[stepIdPassed];
                        if (collectionStepToUpdate.mChildSequenceCallStepResults.Count > 0)
                            childResultsMask[i] |= (int)ReportSectionReportOptions.ReportOptionSubsequenceHasNewResults;
                        if (collectionStepToUpdate.mChildPostActionStepResults.Count > 0)
                            childResultsMask[i] |= (int)ReportSectionReportOptions.ReportOptionPostActionHasNewResults;
                    }
                    else if (tsResultContainerPassed.GetValString("StepType", 0).StartsWith("NI_Wait", StringComparison.OrdinalIgnoreCase)
                            && resultObj.Exists("AsyncMode", 0) && resultObj.GetValBoolean("AsyncMode", 0))
                    {
                        //Wait Step for asynchronous seq call with new thread
                        double threadID = resultObj.GetValNumber("AsyncId", 0);
                        // A wait step for a new-thread call is flagged when that thread has saved
                        // report text, or child call results waiting to be written, still held or
                        // already moved aside for the new thread.
                        if (mCollectionStepNewThreadSeqCallResults.ContainsKey((int)threadID))
                        {
                            CollectionStepResult collectionStep = (CollectionStepResult)mCollectionStepNewThreadSeqCallResults[(int)threadID];
                            if (!String.IsNullOrEmpty(collectionStep.SavedReportSnippetForNewThreadResults) || collectionStep.mChildSequenceCallStepResults.Count > 0
                                || collectionStep.ChildNewThreadSequenceCallStepResults.Count > 0)
                                childResultsMask[i] |= (int)ReportSectionReportOptions.ReportOptionSubsequenceHasNewResults;
                        }
                    }
                }
            }
            catch (COMException e)
            {
                // COM errors are not rethrown; the caller sees them only through errorOccurred,
                // errorCode and errorMessage.
                errorOccurred = true;
                errorCode = e.ErrorCode;
                errorMessage = e.Message;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                errorOccurred = true;
                throw;
            }
        }

        /// <summary>
        /// Resets all per-UUT state and prepares a new temporary file. Any temporary file left from
        /// the previous UUT is closed and deleted, the trees, counts and offsets are cleared, and
        /// the report directory is created. A unique file is then created beside the report path,
        /// named with a "_Tmp" suffix and the same extension, and opened with the system default
        /// encoding. The snippet array is only created if missing, so snippets set earlier carry
        /// over to later UUTs.
        /// </summary>
        [CLSCompliant(false)]
        public void NewUUT(SequenceContext sequenceContext, bool conserveMemory, String reportFilePath, ref String errorMessage, ref double errorCode, ref bool errorOccurred)
        {
            try
            {
                ClearAndDeleteTempFileVars();

                if (mReportSnippets == null)
                {
                    // Sized from the number of ReportLocation values, so every location has a
                    // slot.
                    mReportSnippets = new string[Enum.GetValues(typeof(ReportLocation)).Length];
                }
                mMainSequenceCallStepResult = null; mUnProcessedMainSequenceCallResult = null;
                mCollectionStepResults.Clear(); mCollectionStepNewThreadSeqCallResults.Clear();
                mSavedReportHeader = String.Empty; mSavedReportFooter = String.Empty;
                mNumofResults = 0; mHeaderEndOffset = 0; mFooterStartOffset = 0;

                mConserveMemory = conserveMemory;
                mReportFilePath = reportFilePath;
                // CreateDirectory does nothing when the directory already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(mReportFilePath));
                mTempReportFilePath = TSHelper.CreateUniqueFile(Path.GetDirectoryName(reportFilePath), Path.GetFileNameWithoutExtension(reportFilePath) + "_Tmp", Path.GetExtension(reportFilePath));

                mTempFileStream = new NationalInstruments.TestStand.Shared.TSDotNetLib.ReportFileStream(mTempReportFilePath, FileMode.Create, System.Text.Encoding.Default);
                mTempFileStream.AutoFlush = true;
            }
            catch (COMException e)
            {
                errorOccurred = true;
                errorCode = e.ErrorCode;
                errorMessage = e.Message;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                errorOccurred = true;
                throw;
            }
        }

        /// <summary>
        /// Creates the snippet array on first use, so this may be called before NewUUT; a later
        /// call for the same location replaces the earlier snippet.
        /// </summary>
        public void SetReportSnippet(ReportLocation reportLocation, String reportSnippet)
        {
            if (mReportSnippets == null)
            {
                mReportSnippets = new string[Enum.GetValues(typeof(ReportLocation)).Length];
            }
            mReportSnippets[(int)reportLocation] = reportSnippet;
        }

        /// <summary>
        /// Writes the temporary report to its final path. If the target exists, it is overwritten
        /// from its start, or, when appending to a non-empty file, writing starts at the file's
        /// trailing ReportEnd snippet and the temporary file's leading ReportStart snippet is
        /// skipped, so the merged file keeps one start snippet and one end snippet. The copy then
        /// deletes the temporary file. If the target does not exist, the temporary file is closed
        /// and moved there. All errors are reported with code -17500 and rethrown.
        /// </summary>
        [CLSCompliant(false)]
        public void SaveReport(Report report, String reportFilePath, bool appendIfExists, ref String errorMessage, ref double errorCode, ref bool errorOccurred)
        {

            try
            {
                if (File.Exists(reportFilePath))
                {
                    using (FileStream fileStream = new FileStream(reportFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        // An empty existing file takes the overwrite path even when appending is
                        // requested.
                        bool existingFileEmpty = fileStream.Length == 0;

                        // The temporary stream is flushed and rewound so the copy below reads it
                        // from its first byte.
                        mTempFileStream.Flush();
                        mTempFileStream.Seek(0, SeekOrigin.Begin);

                        if (appendIfExists && !existingFileEmpty)
                        {
                            // Seek to the location just before ReportEnd snippet in the file 
                            fileStream.Seek(0, SeekOrigin.End);
                            if (!String.IsNullOrEmpty(mReportSnippets[(int)ReportLocation.ReportEnd]))
                            {
                                // Snippets are normalized the same way GenerateReport writes them,
                                // so these bytes match the file; for example "a\nb\r\n" becomes
                                // "a\r\nb\r\n", and the lookbehind leaves an existing CRLF alone.
                                String reportEndSnippet = Regex.Replace(mReportSnippets[(int)ReportLocation.ReportEnd], @"(?<!\r)\n", "\r\n");
                                // The snippet's length in the temporary stream's encoding is how
                                // far back from the end of the file the snippet must begin.
                                byte[] snippetBytes = mTempFileStream.StringEncoding.GetBytes(reportEndSnippet);

                                // Seek to the location of begining of ReportEnd snippet in the file
                                fileStream.Seek(-snippetBytes.Length, SeekOrigin.End);

                                byte[] buffer = new byte[snippetBytes.Length]; // matching length                         
                                fileStream.Read(buffer, 0, snippetBytes.Length);
                                // The bytes read are decoded and compared case-insensitively with
                                // the expected snippet; a mismatch means the file does not end
                                // with this generator's end snippet.
                                if (mTempFileStream.StringEncoding.GetString(buffer, 0, buffer.Length).Equals(
                                    reportEndSnippet, StringComparison.OrdinalIgnoreCase) == false)
                                {
                                    fileStream.Seek(0, SeekOrigin.End);
                                    // Thrown inside the try, so it is reported with the -17500
                                    // code and rethrown like any other failure.
                                    throw new InvalidOperationException("ReportEnd report snippet not found in file");
                                }
                                else
                                {
                                    // Read moved the position forward, so it is set back; the copy
                                    // then overwrites the old end snippet, and the end snippet
                                    // inside the temporary file becomes the new end of the file.
                                    fileStream.Seek(-snippetBytes.Length, SeekOrigin.End);
                                }
                            }

                            // For append mode, skip appending ReportStart snippet
                            if (!String.IsNullOrEmpty(mReportSnippets[(int)ReportLocation.ReportStart]))
                            {
                                String reportStartSnippet = Regex.Replace(mReportSnippets[(int)ReportLocation.ReportStart], @"(?<!\r)\n", "\r\n");
                                byte[] snippetBytes = mTempFileStream.StringEncoding.GetBytes(reportStartSnippet);
                                // GenerateReport puts the ReportStart snippet at offset 0 of the
                                // header, so skipping its byte length drops only the snippet while
                                // the rest of the header is still appended.
                                mTempFileStream.Seek(snippetBytes.Length, SeekOrigin.Begin);
                            }
                        }
                        else
                        {
                            fileStream.Seek(0, SeekOrigin.Begin);
                        }

                        // Copies in chunks of 1024 bytes until Read returns 0.
                        byte[] data = new byte[1024];
                        int count;
                        while ((count = mTempFileStream.Read(data, 0, 1024)) > 0)
                        {
                            fileStream.Write(data, 0, count);
                        }
                        // Truncates at the last byte written, so a longer old file leaves no
                        // trailing bytes behind.
                        fileStream.SetLength(fileStream.Position);
                    }
                    ClearAndDeleteTempFileVars();
                }
                else
                {
                    // Close the TS report File Stream and move the temporary file, if dest file does not exist
                    mTempFileStream.Close();
                    if (!System.IO.Directory.Exists(Path.GetDirectoryName(reportFilePath)))
                    {
                        //Create the Directory if it doesn't exist
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(reportFilePath));
                    }
                    System.IO.File.Move(mTempReportFilePath, reportFilePath);
                    // Clearing the path keeps ClearAndDeleteTempFileVars from deleting the report
                    // that now lives at the final path.
                    mTempReportFilePath = String.Empty;
                }

                report.Location = reportFilePath;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                errorOccurred = true;
                errorCode = -17500.0;
                throw;
            }
        }

        /// <summary>
        /// Counts the elements of a ResultList, plus, recursively, the results under each element's
        /// TS.SequenceCall and TS.PostAction. It returns 0 for a missing list, a non-container
        /// value or a list with more than one dimension; for example, 3 results where one holds a
        /// sequence call with 2 results give 5.
        /// </summary>
        private int ComputeStepResultsCount(PropertyObject sequenceCallResult)
        {
            int count = 0;
            if (!sequenceCallResult.Exists("ResultList", 0))
            {
                return count;
            }
            PropertyObject resultList = sequenceCallResult.GetPropertyObject("ResultList", 0);
            if (resultList.Type.ValueType != PropertyValueTypes.PropValType_Container)
                return count;
            if (resultList.Type.ArrayDimensions.GetDimensionsSizes().Rank > 1)
                return count;
            count = resultList.GetNumElements();
            // The loop bound is captured before count grows with the nested totals.
            int currStepResultCnt = count;
            for (int i = 0; i < currStepResultCnt; i++)
            {
                PropertyObject tsResultsContainer = resultList.GetPropertyObjectByOffset(i, 0);
                if (tsResultsContainer.Exists("TS.SequenceCall", 0))
                {
                    PropertyObject subSequenceCallResult = tsResultsContainer.GetPropertyObject("TS.SequenceCall", 0);
                    count += ComputeStepResultsCount(subSequenceCallResult);
                }
                if (tsResultsContainer.Exists("TS.PostAction", 0))
                {
                    PropertyObject subPostActionSequenceCallResult = tsResultsContainer.GetPropertyObject("TS.PostAction", 0);
                    count += ComputeStepResultsCount(subPostActionSequenceCallResult);
                }
            }
            return count;
        }

        /// <summary>
        /// Walks the four parallel arrays, steps, results, callbackNames and parentStepIds, at the
        /// same index and handles only SequenceCall and PostAction callbacks. Each result is
        /// attached under its parent: as a collection step if it can have children, otherwise as a
        /// leaf. It returns the running result count, and on any error it reports code -17500 and
        /// rethrows.
        /// </summary>
        [CLSCompliant(false)]
        public float ProcessResults(SequenceContext sequenceContext, PropertyObject steps, PropertyObject results,
            PropertyObject callbackNames, PropertyObject parentStepIds, ReportSection stepResultsReportSection, string initialIndentation,
            ref PropertyObject criticalFailureStack, ref String errorMessage, ref double errorCode, ref bool errorOccurred)
        {
            try
            {
                // Once the root exists, callbacks on threads other than the main one are dropped
                // if their id is at or below mBaseThreadID.
                int sequenceContextThreadId = sequenceContext.Thread.Id;
                //Ignore callback for different threads here
                if (mMainSequenceCallStepResult != null && sequenceContextThreadId != mMainSequenceCallStepResult.ThreadID
                    && sequenceContextThreadId <= mBaseThreadID)
                {
                    return mNumofResults;
                }

                // Each input must be an array whose elements are references, strings, references
                // and numbers respectively; anything else is reported as an argument error and
                // rethrown.
                PropertyObjectType steps_type = steps.Type;
                if (steps_type.ValueType != PropertyValueTypes.PropValType_Container ||
                    steps_type.ElementType.ValueType != PropertyValueTypes.PropValType_Reference)
                {
                    throw new ArgumentException("Invalid Parameter passed", "steps");
                }

                PropertyObjectType calleeNames_type = callbackNames.Type;
                if (calleeNames_type.ValueType != PropertyValueTypes.PropValType_Container ||
                    calleeNames_type.ElementType.ValueType != PropertyValueTypes.PropValType_String)
                {
                    throw new ArgumentException("Invalid Parameter passed", "callbackNames");
                }

                PropertyObjectType results_type = results.Type;
                if (results_type.ValueType != PropertyValueTypes.PropValType_Container ||
                    results_type.ElementType.ValueType != PropertyValueTypes.PropValType_Reference)
                {
                    throw new ArgumentException("Invalid Parameter passed", "results");
                }

                PropertyObjectType parentStepIds_type = parentStepIds.Type;
                if (parentStepIds_type.ValueType != PropertyValueTypes.PropValType_Container ||
                    parentStepIds_type.ElementType.ValueType != PropertyValueTypes.PropValType_Number)
                {
                    throw new ArgumentException("Invalid Parameter passed", "parentStepIds");
                }
                int numberOfResults = results.GetNumElements();

                for (int i = 0; i < numberOfResults; i++)
                {
                    string currCalleeName = callbackNames.GetValStringByOffset(i, 0);
                    if ((currCalleeName != "SequenceCall") && (currCalleeName != "PostAction"))
                    {
                        continue;//Don't support any other callbacks here
                    }

                    int parentStepIdPassed = (int)parentStepIds.GetValNumberByOffset(i, 0);

                    //Ignore the callback if the callback for step is for a different thread's executuion
                    if (mMainSequenceCallStepResult != null)
                    {
                        // A positive parent id that is neither a known collection step nor the
                        // main thread's id ends the whole call, so the rest of the batch is
                        // skipped as well.
                        if (parentStepIdPassed > 0 && /*Check valid step*/
                            !mCollectionStepResults.ContainsKey(parentStepIdPassed) && /*Parent step not found in the Collection list*/
                            mMainSequenceCallStepResult.ThreadID != parentStepIdPassed /*thread id not found in the Collection List*/)
                        {
                            return mNumofResults; //Step not found in the list and not main thread being executed !
                        }
                    }

                    Step step = (Step)steps.GetValInterfaceByOffset(i, InterfaceLookupOptions);
                    PropertyObject resultObj = (PropertyObject)results.GetValInterfaceByOffset(i, InterfaceLookupOptions);
                    PropertyObject resultObjTS = resultObj.GetPropertyObject("TS", 0);
                    // A result carrying TS.Provisional is not counted in mNumofResults, and the
                    // flag is passed on to the result objects.
                    bool bNotAddtoTotalCallStackResults = resultObjTS.Exists("Provisional", 0);
                    bool threadComplete = resultObjTS.Exists("ThreadComplete", 0);
                    // A ThreadComplete result takes its parent id from the new-thread call
                    // registered under the current thread id, which must already be in the map.
                    if (threadComplete)
                    {
                        // For new thread selection override the parent stepId with actual id of seq call step that invoked the new thread execution
                        // This is required since thread complete callback parentStepId is 0
                        CollectionStepResult parentStep = (CollectionStepResult)mCollectionStepNewThreadSeqCallResults[sequenceContextThreadId];
                        parentStepIdPassed = parentStep.ParentStepResultId;
                    }

                    // The first MainSequence callback result becomes the root and is registered
                    // under its TS.Id; a later one is held, replacing any held result not yet
                    // merged, until GenerateReport merges it.
                    if (step != null && step.Name == "MainSequence Callback")
                    {
                        if (mMainSequenceCallStepResult != null)
                        {
                            mUnProcessedMainSequenceCallResult = new CollectionStepResult(null, step,
                                resultObj, stepResultsReportSection.ReportSubsections[i]/*No results subsection for MainSequence*/,
                                parentStepIdPassed, bNotAddtoTotalCallStackResults, initialIndentation);
                        }
                        else
                        {
                            // mMainSequenceCallStepResult  initialization , happens only once in the execution
                            mMainSequenceCallStepResult = new CollectionStepResult(null, step,
                                resultObj, stepResultsReportSection.ReportSubsections[i], parentStepIdPassed,
                                bNotAddtoTotalCallStackResults, initialIndentation);
                            // Threads that already existed when the root was built are later
                            // ignored by the check at the top of this method.
                            mBaseThreadID = mMaxThreadID;
                            mCollectionStepResults.Add((int)resultObjTS.GetValNumber("Id", 0), mMainSequenceCallStepResult);
                        }
                    }
                    else
                    {
                        CollectionStepResult parentStep;
                        // The Hashtable indexer returns null for a missing key, so a result with
                        // an unknown parent is skipped alone, unlike the early return above.
                        parentStep = (CollectionStepResult)mCollectionStepResults[parentStepIdPassed];
                        if (parentStep == null)
                        {
                            continue;
                        }

                        if (!bNotAddtoTotalCallStackResults)
                        {
                            ++mNumofResults;
                        }

                        int stepId = (int)resultObjTS.GetValNumber("Id", 0);
                        IStepResult stepResult = null;
                        //Sequence call or post step results Or Sequence Call step by different thread (could be new selctino or same )
                        if (resultObjTS.Exists("SequenceCall", 0) || resultObjTS.Exists("PostAction", 0) ||
                            resultObj.Exists("AsyncMode", 0) || resultObjTS.Exists("NumLoops", 0))
                        {
                            // ThreadComplete results get no report subsection, and the new
                            // collection step records the current thread id.
                            CollectionStepResult newStep = new CollectionStepResult(parentStep,
                                step, resultObj, threadComplete ? null /*No report subsection to the step*/ : stepResultsReportSection.ReportSubsections[i],
                                sequenceContextThreadId, bNotAddtoTotalCallStackResults, initialIndentation);

                            // On the parent's own thread, a call whose results are not recorded is
                            // left out of the tree: either the calling step records no results, or
                            // it records main results only and the called sequence disables
                            // results. A new-thread call is still registered by AsyncId so results
                            // from that thread can later find it.
                            if (sequenceContextThreadId == parentStep.ThreadID && step != null)
                            {
                                Step callingStep = sequenceContext.CallingStep;
                                Sequence sequenceBeingCalled = step.Sequence;
                                if (callingStep.ResultRecordingOption == ResultRecordingOptions.RecordNoResults ||
                                    (callingStep.ResultRecordingOption == ResultRecordingOptions.RecordMainOnly && sequenceBeingCalled.DisableResults))
                                {
                                    if (newStep.SeqCallMode == SequenceCallModeEnum.AsynchronousNewThreadSeqCall)
                                    {
                                        //Asynchronous should be stored irrespective of result recording option ..
                                        //This change has been added because async seq call could end up in a different thread and report should
                                        //be generated in the main report ...
                                        mCollectionStepNewThreadSeqCallResults.Add((int)resultObj.GetValNumber("AsyncId", 0), newStep);
                                        continue;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }

                            // Only collection steps that reach the tree raise the highest thread
                            // id.
                            if (sequenceContextThreadId > mMaxThreadID)
                                mMaxThreadID = sequenceContextThreadId;

                            parentStep.AddChildStepResult(newStep, currCalleeName);
                            // Only the first result for a TS.Id is registered; a later one with
                            // the same id is still added under its parent, but lookups keep
                            // returning the first.
                            if (!mCollectionStepResults.ContainsKey(stepId))
                            {
                                mCollectionStepResults.Add(stepId, newStep);

                                if (newStep.SeqCallMode == SequenceCallModeEnum.AsynchronousNewThreadSeqCall)
                                {
                                    mCollectionStepNewThreadSeqCallResults.Add((int)resultObj.GetValNumber("AsyncId", 0), newStep);
                                }
                                else if (newStep.SeqCallMode == SequenceCallModeEnum.AsynchronousNewExecutionSeqCall ||
                                    newStep.SeqCallMode == SequenceCallModeEnum.AsynchronousNewExecutionWait ||
                                    newStep.SeqCallMode == SequenceCallModeEnum.RemoteCall)
                                {
                                    //If a seqence call , increment the results count by the results in child call stack
                                    if (resultObjTS.Exists("SequenceCall", 0))
                                    {
                                        // New-execution and remote calls count every result nested
                                        // in their TestStand result tree here.
                                        mNumofResults += ComputeStepResultsCount(resultObjTS.GetPropertyObject("SequenceCall", 0));
                                    }
                                }
                            }
                            stepResult = newStep;
                        }
                        else
                        {
                            StepResult newStep = new StepResult(parentStep, step,
                                resultObj, threadComplete ? null /*No report subsection to the step*/ :
                                stepResultsReportSection.ReportSubsections[i], bNotAddtoTotalCallStackResults, initialIndentation);
                            parentStep.AddChildStepResult(newStep, currCalleeName);
                            stepResult = newStep;
                        }

                        // The stack is built only when memory is not being conserved, the parent's
                        // stack is still empty and the result sets StepCausedSequenceFailure. The
                        // registered collection step for the id is used when present, so a
                        // repeated id resolves to the first instance.
                        if (!mConserveMemory && parentStep.CriticalFailureStack.Count == 0 && resultObjTS.Exists("StepCausedSequenceFailure", 0) && resultObjTS.GetValBoolean("StepCausedSequenceFailure", 0))
                        {
                            //Only update the critical failure on first critical failure in the entire stack
                            if (mCollectionStepResults.ContainsKey(stepId))
                            {
                                GenerateCriticalFailureStackInfo(parentStep, (IStepResult)mCollectionStepResults[stepId], resultObjTS);
                            }
                            else
                            {
                                GenerateCriticalFailureStackInfo(parentStep, stepResult, resultObjTS);
                            }
                        }
                    }
                }
                // The root's stack is copied out after every batch, so the caller's array always
                // reflects the latest failure chain.
                if (!mConserveMemory)
                {
                    UpdateCriticalFailureStackInfo(ref criticalFailureStack);
                }
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                errorOccurred = true;
                errorCode = -17500.0;
                throw;
            }
            return mNumofResults;
        }

        /// <summary>
        /// Writes the gathered results into the temporary file and builds the matching report
        /// sections, returning at once when no results exist. The header region is rewritten only
        /// when its text changes, and the change in its size is carried down so body and footer
        /// offsets move with it. Inside a suspended-refresh scope the body is updated. The footer,
        /// with ReportEnd appended, is rewritten from its start offset when its text changes or the
        /// body has shifted.
        /// </summary>
        [CLSCompliant(false)]
        public void GenerateReport(SequenceContext sequenceContext, String inputReportHeader, String inputReportFooter,
             ref ReportSection mainSequenceReportSection, ref String errorMessage, ref double errorCode, ref bool errorOccurred)
        {
            try
            {
                if (mCollectionStepResults.Count == 0)
                    return;

                mainSequenceReportSection = sequenceContext.Report.NewReportSection();

                // Bare LF becomes CRLF, the same form SaveReport uses when matching snippets.
                String reportHeader = Regex.Replace(inputReportHeader, @"(?<!\r)\n", "\r\n");
                String reportFooter = Regex.Replace(inputReportFooter, @"(?<!\r)\n", "\r\n");

                long sizeIncreaseOfAllSnippets = 0;
                long currentOffset = 0;
                // All TS API calls need to happen with seekpos at the begining
                mTempFileStream.Seek(0, SeekOrigin.Begin);

                // Process the report header
                if (!String.IsNullOrEmpty(mReportSnippets[(int)ReportLocation.ReportStart]))
                {
                    // The ReportStart snippet is prepended, so the header region starts with it;
                    // SaveReport depends on this when appending.
                    reportHeader = Regex.Replace(mReportSnippets[(int)ReportLocation.ReportStart], @"(?<!\r)\n", "\r\n") + reportHeader;
                }

                mainSequenceReportSection.Header = reportHeader;
                if (mSavedReportHeader != reportHeader)
                {
                    long previousHeaderEndOffset = mHeaderEndOffset;
                    // Replace's return value becomes the new header end; for example, a 100-byte
                    // header replaced by 120 bytes gives an offset of 120 and a size increase of
                    // 20, which shifts everything after it.
                    mHeaderEndOffset = mTempFileStream.Replace(0, mHeaderEndOffset, reportHeader);
                    currentOffset = mHeaderEndOffset;
                    // On the first write nothing follows the header yet, so no size increase is
                    // carried down.
                    if (previousHeaderEndOffset == 0)
                    {
                        sizeIncreaseOfAllSnippets = 0;
                    }
                    else
                    {
                        sizeIncreaseOfAllSnippets = mHeaderEndOffset - previousHeaderEndOffset;
                    }

                    mSavedReportHeader = reportHeader;
                }
                else
                {
                    // An unchanged header leaves the body starting at the stored offset.
                    currentOffset = mHeaderEndOffset;
                }

                // Refresh is suspended while the sections change and resumed when the block exits,
                // even on an exception.
                using (AutoSuspendReportRefresh suspendReportRefresh = new AutoSuspendReportRefresh(sequenceContext))
                {
                    if (mConserveMemory)
                    {
                        // In conserve-memory mode, processed results are pruned from the root,
                        // passing whether a later MainSequence result is still waiting to be
                        // merged.
                        mMainSequenceCallStepResult.RemoveProcessedStepResults(mReportSnippets, true,
                            mUnProcessedMainSequenceCallResult == null);
                        // Snapshot of the mCollectionStepResults since because of RemoveProcessedStepResults
                        // we might modify the call collection contents, so every call might invalidate the collection Enumerator
                        // making subsequent results computation to be incomplete!
                        ArrayList savedKeys = new ArrayList(mCollectionStepResults.Count);
                        foreach (CollectionStepResult collectionStepResultLoop in mCollectionStepResults.Values)
                        {
                            // Provisional results are kept because their report text may be
                            // written later under the same result id, and so is the main sequence
                            // result, whose steps keep arriving until its next result is merged.
                            if (!collectionStepResultLoop.IsProvisionalResult && collectionStepResultLoop != mMainSequenceCallStepResult)
                            {
                                // Do not remove provisional results because report generation for those might happen later with the same result ID
                                savedKeys.Add(collectionStepResultLoop.StepResultId);
                            }
                        }

                        foreach (Int32 stepId in savedKeys)
                        {
                            mCollectionStepResults.Remove(stepId);
                        }
                    }

                    // A waiting MainSequence result is merged into the root, each new-thread call
                    // result is force-cleared, and both lookup maps are emptied.
                    if (mUnProcessedMainSequenceCallResult != null)
                    {
                        mMainSequenceCallStepResult.UpdateExisting(mUnProcessedMainSequenceCallResult, mConserveMemory, ref mTempFileStream);
                        mUnProcessedMainSequenceCallResult = null;

                        foreach (CollectionStepResult newThreadSeqCallResult in mCollectionStepNewThreadSeqCallResults.Values)
                        {
                            newThreadSeqCallResult.ForceClearNewThreadSeqCallResults(ref mTempFileStream, mConserveMemory);
                        }
                        mCollectionStepNewThreadSeqCallResults.Clear();
                        mCollectionStepResults.Clear();
                    }

                    // New step results are processed first, then UpdateReport writes them,
                    // advancing currentOffset to the end of the body and returning the size change
                    // used for the footer.
                    mMainSequenceCallStepResult.ProcessNewStepResults(ref mCollectionStepNewThreadSeqCallResults, mConserveMemory, ref mTempFileStream,
                        mReportSnippets, sizeIncreaseOfAllSnippets);
                    sizeIncreaseOfAllSnippets = mMainSequenceCallStepResult.UpdateReport(sequenceContext, mConserveMemory, ref mTempFileStream,
                        mReportSnippets, ref currentOffset, sizeIncreaseOfAllSnippets);
                    // The root's section is placed in the fresh main section built for this pass.
                    mainSequenceReportSection.ReportSubsections.InsertExisting(mMainSequenceCallStepResult.StepReportSection, -1);
                }

                if (!String.IsNullOrEmpty(mReportSnippets[(int)ReportLocation.ReportEnd]))
                {
                    // The ReportEnd snippet goes after the footer, so the file ends with it;
                    // SaveReport looks for it there when appending.
                    reportFooter = reportFooter + Regex.Replace(mReportSnippets[(int)ReportLocation.ReportEnd],
                        @"(?<!\r)\n", "\r\n");
                }
                mainSequenceReportSection.Footer = reportFooter;

                // On the first pass the footer starts where the body ends; afterward it moves by
                // the size change, for example from 5000 to 5300 when the body grows by 300 bytes.
                if (mFooterStartOffset == 0) //first time
                {
                    mFooterStartOffset = currentOffset;
                }
                else
                {
                    mFooterStartOffset += sizeIncreaseOfAllSnippets;
                }


                if (mSavedReportFooter != reportFooter || sizeIncreaseOfAllSnippets != 0)
                {
                    // Replaces everything from the footer start to the end of the file, so no old
                    // trailing text survives.
                    mTempFileStream.Replace(mFooterStartOffset, mTempFileStream.Length - mFooterStartOffset, reportFooter);


                    mSavedReportFooter = reportFooter;
                }
            }
            catch (Exception e)
            {
                errorOccurred = true;
                errorMessage = e.Message;
                errorCode = -17500.0;
                throw;
            }
        }
    }

    // CriticalFailureStackEntry e Data structure used to popualte the Critical Failure Stack results into the UUT object
    internal class CriticalFailureStackEntry
    {
        private int mStepResultId;
        private string mStepName;
        private string mSequenceName;
        private string mSequenceFileName;

        /// <summary>
        /// Reads the names and id from a result in the tree, cast to StepResult.
        /// </summary>
        internal CriticalFailureStackEntry(IStepResult stepResultI)
        {
            StepResult stepResult = stepResultI as StepResult;
            mSequenceFileName = stepResult.SequenceFilePath;
            mSequenceName = stepResult.SequenceName;
            mStepName = stepResult.StepName;
            mStepResultId = stepResult.StepResultId;
        }

        /// <summary>
        /// Built from raw TestStand result data: the step name and id come from the result's TS
        /// container, the file and sequence from the enclosing SequenceCall container.
        /// </summary>
        internal CriticalFailureStackEntry(PropertyObject tsResultContainer, PropertyObject sequenceCallContainer)
        {
            mStepName = tsResultContainer.GetValString("StepName", 0);
            mStepResultId = (int)tsResultContainer.GetValNumber("Id", 0);
            mSequenceFileName = sequenceCallContainer.GetValString("SequenceFile", 0);
            mSequenceName = sequenceCallContainer.GetValString("Sequence", 0);
        }

        internal void PopulateCriticalFailureInfo(PropertyObject stackElement)
        {
            // Only the file name part of the sequence file path is written.
            stackElement.SetValString("SequenceFileName", 0, Path.GetFileName(mSequenceFileName));
            stackElement.SetValString("SequenceName", 0, mSequenceName);
            stackElement.SetValString("StepName", 0, mStepName);
            stackElement.SetValNumber("ResultId", 0, mStepResultId);
        }
    }
}
