/*
 * Values index the snippet array, each naming where one markup snippet goes.
 */
namespace JaltaVia
{
    public enum ReportLocation
    {
        /// <summary>
        /// Written once per block level entered.
        /// </summary>
        BlockLevelIncrease,
        BlockLevelDecrease,
        BeforeBlockLevelChanges,
        AfterBlockLevelChanges,
        BeforeSequenceResultsStart,
        AfterSequenceResultsEnd,
        BeforeStepResult,
        AfterStepResult,
        ReportStart,
        ReportEnd
    }
}
