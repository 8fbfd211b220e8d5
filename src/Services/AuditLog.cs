namespace TelneVia.Services;

/// <summary>Errors caught in background work that has no screen to show them on, kept in the
/// breadcrumb ring a crash report carries.</summary>
internal static class AuditLog
{
    /// <summary>Records <paramref name="ex"/> under <paramref name="where"/>, sanitised here because
    /// the ring stores messages as given.</summary>
    internal static void OnError(string where, Exception ex)
        => Breadcrumbs.Drop("error", where + ": " + SecurityHelper.SanitizeError(ex));
}
