/*
 * Says how a step calls a sequence; report output differs for new-thread calls.
 */
namespace JaltaVia
{
    enum SequenceCallModeEnum
    {
        NotASequenceCall,
        SynchronousSeqCall,
        AsynchronousNewThreadSeqCall,
        AsynchronousNewThreadWait,
        AsynchronousThreadComplete,
        AsynchronousNewExecutionSeqCall,
        AsynchronousNewExecutionWait,
        RemoteCall
    }
}
