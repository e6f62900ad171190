namespace JaltaVia
{
    /// <summary>
    /// This class represents all of the required strings necessary for this ReportGenerator to work, either in terms of accessing values
    /// from a ResultList, getting property names to access from a Sequence object, or other various string hardcodes (result strings, etc.).
    /// </summary>
    static class TSStrings
    {
        /// <summary>
        /// The TS result container path
        /// </summary>
        internal const string TSContainerPath = "TS";

        /// <summary>
        /// The SequenceCall result container path
        /// </summary>
        internal const string SequenceCallContainerPath = "SequenceCall";

        /// <summary>
        /// The PostAction result container path
        /// </summary>
        internal const string PostActionContainerPath = "PostAction";

        /// <summary>
        /// The step caused sequence failure
        /// </summary>
        internal const string StepCausedSequenceFailure = "StepCausedSequenceFailure";

        /// <summary>
        /// The result list name
        /// </summary>
        internal const string ResultList = "ResultList";

        /// <summary>
        /// The provisional result
        /// </summary>
        internal const string ProvisionalResult = "Provisional";

        /// <summary>
        /// The step name
        /// </summary>
        internal const string StepName = "StepName";

        /// <summary>
        /// The sequence name
        /// </summary>
        internal const string SequenceName = "SequenceName";

        /// <summary>
        /// The Sequence property used within the Modified Log StepResult container
        /// </summary>
        internal const string Sequence = "Sequence";

        /// <summary>
        /// The Sequence file property used within the Modified Log StepResult container
        /// </summary>
        internal const string SequenceFile = "SequenceFile";

        /// <summary>
        /// The Sequence file name property used within the SequenceCall category
        /// </summary>
        internal const string SequenceFileName = "SequenceFileName";

        /// <summary>
        /// The step result id field name
        /// </summary>
        internal const string Id = "Id";

        /// <summary>
        /// The async step result id field name
        /// </summary>
        internal const string AsyncId = "AsyncId";

        /// <summary>
        /// The NIWait step name.
        /// </summary>
        internal const string NIWaitStepName = "NI_Wait";

        /// <summary>
        /// The async mode field name
        /// </summary>
        internal const string AsyncMode = "AsyncMode";

        /// <summary>
        /// The special main sequence step name
        /// </summary>
        internal const string MainSequenceStepName = "MainSequence Callback";

        /// <summary>
        /// The block level of a StepResult
        /// </summary>
        internal const string BlockLevel = "Blocklevel";

        /// <summary>
        /// The macro to be replaced with the index of the step result
        /// </summary>
        internal const string IndexMacro = "<Index>";

        /// <summary>
        /// The macro to be replaced with the number of steps
        /// </summary>
        internal const string NumStepsMacro = "<NumSteps>";

        /// <summary>
        /// The New thread results property used within the "TS.SequenceCall" step category
        /// </summary>
        internal const string ResultId = "ResultId";

        /// <summary>
        /// The New thread results ready property used within post action results (indicating that the new thread finished executing)
        /// </summary>
        internal const string ThreadComplete = "ThreadComplete";

        /// <summary>
        /// The TS.SequenceCall step category
        /// </summary>
        internal const string TSSequenceCallContainerPath = "TS.SequenceCall";

        /// <summary>
        /// The TS.PostAction step category
        /// </summary>
        internal const string TSPostActionContainerPath = "TS.PostAction";

        /// <summary>
        /// The TS.Iterate step category NumberOfPassedLoops(sub-container TS.Iterate) container property
        /// </summary>
        internal const string NumLoops = "NumLoops";

        /// <summary>
        /// The Remote server used within the "TS.RemoteCall" step category.
        /// </summary>
        internal const string RemoteServer = "Server";

        /// <summary>
        /// StepType
        /// </summary>
        internal const string StepType = "StepType";
    }
}
