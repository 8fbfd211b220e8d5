/*
 * Records what was found about a legacy session, and the default is CouldNotTell.
 */
namespace TelneVia.Services;

internal enum LegacySessionVerdict
{
    CouldNotTell,
    NotPresent,
    KeptAnotherBrutalRunning,
    Stopped,
    StopFailed,
}
