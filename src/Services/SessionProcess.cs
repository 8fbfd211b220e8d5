namespace TelneVia.Services;

/// <summary>
/// A process recorded for a session: its id, name and creation time.
/// </summary>
internal readonly record struct SessionProcess(int Pid, string Name, long CreateTime);
