namespace TelneVia.Services;

/// <summary>Created by the main window at startup; nothing calls a member of it yet.</summary>
public sealed class GpuTuningService
{
}
