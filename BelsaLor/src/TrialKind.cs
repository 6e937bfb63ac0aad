/*
 * Lists three trial stages, which declaration order numbers NotStarted 0, Active 1 and Ended 2.
 */
namespace BelsaLor;

public enum TrialKind
{
    NotStarted,
    Active,
    Ended,
}
