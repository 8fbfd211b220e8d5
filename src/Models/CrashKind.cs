/*
 * Sorts a recorded failure into a crash, an unclean exit, a hang or an error.
 */
namespace TelneVia.Models;

public enum CrashKind
{
    Crash,
    UncleanExit,
    Hang,
    Error,
}
