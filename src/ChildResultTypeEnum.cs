/*
 * Picks the report subsection a step's child results are written into.
 */
namespace JaltaVia
{
    enum ChildResultTypeEnum : int
    {
        SequenceCallResults = 0,
        PostActionResults = 1
    }
}
