/*
 * Tells a plain step result from one holding child results.
 */
namespace JaltaVia
{
    public enum StepResultType : int
    {
        StepResult = 0,
        CollectionStepResult = 1
    }
}
