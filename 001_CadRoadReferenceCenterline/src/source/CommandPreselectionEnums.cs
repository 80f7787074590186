/*
 * Internal enums for how a command gets its input and what a check of the current preselection
 * decided.
 */
namespace CadRoadReferenceCenterline.Commands
{
    internal enum CommandPreselectionAcquisition
    {
        Abort,
        UseSelection,
        Prompt
    }

    internal enum CommandPreselectionDecision
    {
        NoSelection,
        InvalidSelection,
        AmbiguousSelection,
        UseSelection
    }
}
