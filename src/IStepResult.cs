namespace JaltaVia
{
    /// <summary>
    /// A step result held in the report tree. The id is the key in the sorted result list, and
    /// BlockLevel controls nesting in the markup.
    /// </summary>
    public interface IStepResult
    {
        StepResultType StepResultType { get; }

        string StepName { get; }

        int StepResultId { get; }

        int BlockLevel { get; }

        bool ReplaceExistingResult { get; }

        // Implemented so that we don't have to iterate over the entire report section for the sequence recursively and use up unnecessary memory
        bool HasBeenProcessed { get; set; }

        int ParentReportSectionIndex { get; set; }

        /// <summary>
        /// Determines whether the StepResult object is a thread complete provisional result - these results contain
        /// result information as well as an OTFResultList of post action results.
        /// </summary>
        bool IsThreadCompleteProvisionalResult { get; }

        bool IsProvisionalResult { get; }
    }
}
