/*
 * Builds test steps, results and report sections and hands them to OTFRptGenerator in batches. Add
 * queues entries. ProcessResults passes all queued entries at once as parallel arrays of steps,
 * results, callback names and parent ids, plus one section whose subsections are the entries'
 * sections, and then empties the queue. GenerateReport then has the generator write the report
 * into MainSection. Context, CriticalFailureStack and the three error fields are passed by ref to
 * generator calls, so their state carries from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;

namespace JaltaVia.Example
{
    /// <summary>
    /// Does the engine's part: builds steps, results and their report sections, and hands them to
    /// OTFRptGenerator in batches the way the engine's on-the-fly callbacks do.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// Entries are kept in the order added, so the i-th element of every array ProcessResults
        /// builds comes from the i-th entry and the arrays stay aligned.
        /// </summary>
        private readonly List<(Step Step, PropertyObject Result, string CallbackName, int ParentId, ReportSection Section)> mBatch = new();

        public readonly OTFRptGenerator Generator = new OTFRptGenerator();
        public readonly SequenceContext Context;
        /// <summary>
        /// Passed by ref to each ProcessResults call, so whatever the generator leaves here is what
        /// a caller reads after the last batch.
        /// </summary>
        public PropertyObject CriticalFailureStack = new PropertyObject(PropertyValueTypes.PropValType_Container);
        public ReportSection MainSection;
        /// <summary>
        /// These error fields are shared by ref with every generator call made through this class
        /// and by Program. Nothing here resets them between calls.
        /// </summary>
        public string ErrorMessage = String.Empty;
        public double ErrorCode;
        public bool ErrorOccurred;

        public Engine(int threadId)
        {
            // Each engine gets its own Report and an empty CallingStep. Callers may change
            // Thread.Id later to report results as coming from another thread.
            Context = new SequenceContext { Report = new Report(), Thread = new Thread { Id = threadId }, CallingStep = new Step() };
        }

        /// <summary>
        /// The sequence file path is built the same way as in AddSequenceCall: "SelfTest" gives
        /// "/sequences/SelfTest.seq".
        /// </summary>
        public static Step NewStep(string name, string stepType = "Action", bool isSequenceCall = false, string sequenceName = "MainSequence")
        {
            return new Step
            {
                Name = name,
                StepType = new StepType { Name = stepType },
                IsSequenceCall = isSequenceCall,
                Sequence = new Sequence { Name = sequenceName, SequenceFile = new SequenceFile { Path = "/sequences/" + sequenceName + ".seq" } }
            };
        }

        /// <summary>
        /// A result with TS.Id, TS.StepName and TS.StepType, and TS.Provisional when provisional.
        /// </summary>
        public static PropertyObject NewResult(Step step, int id, bool provisional = false)
        {
            PropertyObject result = new PropertyObject();
            result.SetValNumber("TS.Id", 0, id);
            // A null step, as for a thread-complete result, gives an empty name and type. NewStep
            // always sets StepType.
            result.SetValString("TS.StepName", 0, step?.Name ?? String.Empty);
            result.SetValString("TS.StepType", 0, step?.StepType.Name ?? String.Empty);
            // TS.Provisional is only ever added, never set to false, so a final result simply
            // lacks it.
            if (provisional)
            {
                result.SetValBoolean("TS.Provisional", 0, true);
            }
            return result;
        }

        /// <summary>
        /// Gives the result a TS.SequenceCall naming the called sequence, with its ResultList.
        /// </summary>
        public static PropertyObject AddSequenceCall(PropertyObject result, string sequenceName, params PropertyObject[] resultList)
        {
            PropertyObject sequenceCall = new PropertyObject();
            sequenceCall.SetValString("Sequence", 0, sequenceName);
            sequenceCall.SetValString("SequenceFile", 0, "/sequences/" + sequenceName + ".seq");
            // ResultList is a container array of exactly the given results, and is empty when none
            // are passed.
            sequenceCall.SetPropertyObject("ResultList", 0, new PropertyObject(PropertyValueTypes.PropValType_Container, resultList));
            result.SetPropertyObject("TS.SequenceCall", 0, sequenceCall);
            return result;
        }

        /// <summary>
        /// A step's report section; each child pair of header and footer becomes a subsection, the
        /// place of a sequence's (or a post action's) results.
        /// </summary>
        public static ReportSection NewSection(string header, string body, string footer, params (string Header, string Footer)[] children)
        {
            ReportSection section = new ReportSection { Header = header, Body = body, Footer = footer };
            foreach ((string childHeader, string childFooter) in children)
            {
                // An index of -1 appends, so subsections keep the order of the child pairs. Each
                // has an empty body.
                section.ReportSubsections.Insert(-1, childHeader, String.Empty, childFooter);
            }
            return section;
        }

        /// <summary>
        /// parentId is the TS.Id of the parent result; Program uses -1 for the top-level
        /// MainSequence result. The callback name defaults to a sequence call, and tests pass
        /// "PostAction" for post-action results.
        /// </summary>
        public void Add(Step step, PropertyObject result, int parentId, ReportSection section, string callbackName = "SequenceCall")
        {
            mBatch.Add((step, result, callbackName, parentId, section));
        }

        /// <summary>
        /// The results of the batch not yet processed, as GetChildResultsMask takes them.
        /// </summary>
        public PropertyObject PendingResults()
        {
            // Built fresh from the current batch on each call. This makes it useful only before
            // ProcessResults, which clears the batch.
            return new PropertyObject(PropertyValueTypes.PropValType_Reference, mBatch.Select(r => r.Result).ToArray());
        }

        public float ProcessResults()
        {
            // A new parent section per batch: subsection i is the section of entry i. A null
            // section is inserted as it is.
            ReportSection sections = new ReportSection();
            foreach (var r in mBatch)
            {
                sections.ReportSubsections.InsertExisting(r.Section, -1);
            }
            float count = Generator.ProcessResults(Context,
                new PropertyObject(PropertyValueTypes.PropValType_Reference, mBatch.Select(r => r.Step).ToArray()),
                PendingResults(),
                new PropertyObject(PropertyValueTypes.PropValType_String, mBatch.Select(r => r.CallbackName).ToArray()),
                new PropertyObject(PropertyValueTypes.PropValType_Number, mBatch.Select(r => (object)r.ParentId).ToArray()),
                sections, String.Empty, ref CriticalFailureStack, ref ErrorMessage, ref ErrorCode, ref ErrorOccurred);
            // Clearing here means each result is sent to the generator exactly once, in the batch
            // it was added to.
            mBatch.Clear();
            return count;
        }

        public void GenerateReport(string header, string footer)
        {
            // MainSection is passed by ref and holds what the generator leaves in it after each
            // update.
            Generator.GenerateReport(Context, header, footer, ref MainSection, ref ErrorMessage, ref ErrorCode, ref ErrorOccurred);
        }
    }
}
