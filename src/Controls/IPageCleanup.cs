namespace TelneVia.Controls;

/// <summary>Opt-in hook: release page-owned storage, timers, or bindings after navigation.</summary>
public interface IPageCleanup
{
    /// <summary>
    /// Called after navigation; pages without it hold onto their resources.
    /// </summary>
    void Cleanup();
}
