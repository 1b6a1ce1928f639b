/*
 * Reasons a session ended; NotFinished is the default zero value.
 */
namespace TimeTracking.Services;

public enum FinishStatus
{
    NotFinished,
    FinishByUser,
    AutoFinishAfterAppRestart,
    AutoFinishAfterSystemRestart,
    AutoFinishDueToAppUpdate,
    AutoFinishDueToUserInactivity,
    /// <summary>
    /// Implicit values stop at 5; these jump explicitly to 20, 21, 22 and 69.
    /// </summary>
    AutoFinishDueToClocksDifferences = 20,
    AutoFinishDueToHibernation = 21,
    AutoFinishDueToMidnightCrossing = 22,
    FinishedOrBlockedOnServerBackend = 69
}
