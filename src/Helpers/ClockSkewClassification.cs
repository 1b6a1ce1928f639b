/*
 * Kinds of clock skew: normal, likely hibernation, rollback or unexplained forward jump.
 */
namespace TimeTracking.Helpers;

public enum ClockSkewClassification
{
    Normal,
    LikelyHibernation,
    ClockRollback,
    UnexplainedForwardJump
}
