using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The startup numbers the Startup page and the Maintain tile show, counted one way for both.
/// </summary>
internal static class StartupCounts
{
    /// <summary>Counts of one read. With Partial set some location was not read, so each count is a lower bound.</summary>
    internal sealed record Counts(int Total, int On, int Off, int Protected, int CheckFirst,
                                  int Registry, int Folders, int Store, int Tasks, int Services, bool Partial);

    internal static Counts From(IEnumerable<StartupItem> items, bool partial)
    {
        var list = items.ToList();
        int Of(StartupSource source) => list.Count(i => SourceOf(i.Location) == source);
        return new Counts(list.Count, list.Count(i => i.Enabled), list.Count(i => !i.Enabled),
            list.Count(i => i.IsProtected), list.Count(IsCheckFirst),
            Of(StartupSource.Registry), Of(StartupSource.Folders), Of(StartupSource.Store),
            Of(StartupSource.Tasks), Of(StartupSource.Services), partial);
    }

    /// <summary>A row to read before switching off: it asks for a second click and has a switch at all.</summary>
    internal static bool IsCheckFirst(StartupItem e) => e.NeedsConfirm && e.CanToggle;

    /// <summary>The filter chip a location belongs to.</summary>
    internal static StartupSource SourceOf(StartupLocation location) => location switch
    {
        StartupLocation.HkcuRun or StartupLocation.HklmRun or StartupLocation.HklmRun32 => StartupSource.Registry,
        StartupLocation.UserFolder or StartupLocation.CommonFolder => StartupSource.Folders,
        StartupLocation.PackagedTask => StartupSource.Store,
        StartupLocation.ScheduledTask => StartupSource.Tasks,
        StartupLocation.Service => StartupSource.Services,
        _ => StartupSource.Other,
    };
}
