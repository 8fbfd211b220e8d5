/*
 * Asks the Windows Update Agent COM API for driver updates that are not installed and turns each
 * one into a DriverInfo row. It tries up to three searcher configurations in order and stops at
 * the first search that succeeds. Each row can keep its IUpdate object in WuUpdateObject. The
 * finally block coordinates with other scans through _scanGeneration and _wuSessionGate: if no
 * newer scan has started, this call's session and rows replace the previously retained ones.
 * Otherwise every handle this call produced is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Runtime.CompilerServices;
using TelneVia.Models;
using Microsoft.Win32;

namespace TelneVia.Services;

public partial class DriverService
{
    /// <summary>Removes IUpdate references held by an earlier Scan.</summary>
    private void ReleaseRetainedUpdateHandles(List<DriverInfo>? rows)
    {
        // A null list, such as before any scan has retained rows, releases nothing.
        if (rows == null)
        {
            return;
        }
        foreach (var d in rows)
        {
            if (d.WuUpdateObject != null)
            {
                ReleaseCom(d.WuUpdateObject);
                // Clearing the reference stops a second release if the same list is passed in
                // again.
                d.WuUpdateObject = null;
            }
        }
    }

    /// <summary>
    /// Queries Windows Update for driver updates using WUA API (same as Settings > Windows Update).
    /// Returns drivers with their real WU-provided versions and download availability.
    /// </summary>
    private List<DriverInfo> QueryWindowsUpdate(CancellationToken ct)
    {
        var results = new List<DriverInfo>();
        // The generation is captured at the start so the finally block can tell whether a newer
        // scan began while this one was running.
        var scanGeneration = Interlocked.Read(ref _scanGeneration);
        dynamic? session = null;
        dynamic? searcher = null;
        dynamic? searchResult = null;
        dynamic? wuUpdates = null;
        dynamic? wuSm = null;

        try
        {
            // Create WUA COM session
            var sessionType = WindowsSecurity.ComTypeFromProgId("Microsoft.Update.Session");
            // Even on this early return the finally block runs. With an unchanged generation it
            // releases the previously retained rows and stores a null session and an empty list.
            if (sessionType == null) { Log("  Windows Update API not available"); _wuAgentUnavailable = true; return results; }

            WuDriverSearchDisabled = IsWuDriverSearchingDisabled();
            if (WuDriverSearchDisabled)
            {
                Log("  Note: this PC is configured not to search Windows Update for drivers (SearchOrderConfig=1). Results below may be incomplete.");
            }

            session = Activator.CreateInstance(sessionType);

            // Optional: Add Microsoft Update as a service for broader driver catalog coverage
            try
            {
                var smType = WindowsSecurity.ComTypeFromProgId("Microsoft.Update.ServiceManager");
                if (smType != null)
                {
                    wuSm = Activator.CreateInstance(smType);
                    wuSm.AddService2("7971f918-a847-4430-9279-4a52d1efe18d", 3, "");
                }
            }
            catch { /* Best-effort — if service registration fails, default WU still works */ }

            // Search with progressive fallback — try the most inclusive scope first,
            // then fall back to narrower scopes on failure.
            // Strategy 1: Online, Microsoft Update service
            // Strategy 2: Online, Windows Update only
            // Strategy 3: Default searcher settings
            var found = 0;
            bool searchSuccess = false;
            for (int strategy = 1; strategy <= 3 && !searchSuccess; strategy++)
            {
                ct.ThrowIfCancellationRequested();

                // Clean up previous strategy's COM objects before retrying
                if (wuUpdates != null) { ReleaseCom(wuUpdates); wuUpdates = null; }
                if (searchResult != null) { ReleaseCom(searchResult); searchResult = null; }
                if (searcher != null) { ReleaseCom(searcher); searcher = null; }

                try
                {
                    // The searcher is stored in the outer variable before use. A strategy that
                    // throws still has its searcher released, either at the top of the next
                    // iteration or in the finally block.
                    dynamic s = (searcher = session.CreateUpdateSearcher());
                    if (strategy == 1) {
                        Log("  Searching Microsoft Update catalog...");
                        try { s.Online = true; } catch { }
                        try { s.ServerSelection = 3; s.ServiceID = "7971f918-a847-4430-9279-4a52d1efe18d"; } catch { }
                    }
                    else if (strategy == 2) {
                        Log("  Searching Windows Update online...");
                        try { s.Online = true; } catch { }
                        try { s.ServerSelection = 2; } catch { }
                    }
                    else {
                        Log("  Searching default WU catalog...");
                    }

                    // If Search throws, searchSuccess stays false and the loop moves on to the
                    // next strategy. Any wuUpdates or searchResult left from a partial attempt is
                    // released before that retry.
                    dynamic result = (searchResult = s.Search("IsInstalled=0 AND Type='Driver'"));
                    wuUpdates = result.Updates;
                    found = (int)wuUpdates.Count;
                    searchSuccess = true;
                    Log($"    Found {found} update(s)");
                }
                catch (Exception ex)
                {
                    Log($"    WU search (strategy {strategy}) failed: {ex.Message}");
                }
            }
            // If all three strategies fail, found stays 0, so the check below returns the empty
            // list.
            if (!searchSuccess) { _wuAgentUnavailable = true; }

            Log($"  Total: {found} driver update(s) from Windows Update");
            if (searchResult == null || wuUpdates == null || found == 0) return results;

            // Parse each update
            int browseOnlyCount = 0;

            for (int i = 0; i < found; i++)
            {
                ct.ThrowIfCancellationRequested();
                dynamic? u = null;
                try
                {
                    u = wuUpdates.Item(i);
                    var info = ParseWuUpdate(u);
                    bool isBrowseOnly = false;
                    // If the BrowseOnly property cannot be read, the update is treated as
                    // downloadable.
                    try { isBrowseOnly = (bool)u.BrowseOnly; } catch { }
                    if (isBrowseOnly)
                    {
                        info.IsBrowseOnly = true;
                        // A browse-only row keeps no handle, so the check below releases u right
                        // away.
                        info.WuUpdateObject = null;
                        browseOnlyCount++;
                    }
                    results.Add(info);
                    // A row that still holds WuUpdateObject owns the COM object. That object is
                    // released later by ReleaseRetainedUpdateHandles or by the generation check in
                    // finally, not here.
                    if (info.WuUpdateObject == null)
                    {
                        ReleaseCom(u);
                    }
                    // Nulling u keeps the catch blocks from releasing an object that a row now
                    // owns.
                    u = null;
                }
                catch (OperationCanceledException)
                {
                    ReleaseCom(u);
                    throw;
                }
                catch
                {
                    // Any other failure for a single update skips only that update; the remaining
                    // items are still parsed.
                    ReleaseCom(u);
                }
            }

            if (browseOnlyCount > 0) Log($"  {browseOnlyCount} browse-only update(s) (download from manufacturer)");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log($"  Windows Update query error: {ex.Message}");
        }
        finally
        {
            lock (_wuSessionGate)
            {
                // On a match, this scan's session and rows replace the retained ones, and the old
                // ones are released first. If the generation moved on, a newer scan owns the
                // retained state, so everything this call produced is released.
                if (scanGeneration == _scanGeneration)
                {
                    ReleaseRetainedUpdateHandles(_handlesOwnedByRetainedSession);
                    ReleaseCom(_retainedWuSession);
                    _retainedWuSession = session;
                    _handlesOwnedByRetainedSession = results;
                }
                else
                {
                    foreach (var row in results)
                    {
                        if (row.WuUpdateObject != null)
                        {
                            ReleaseCom(row.WuUpdateObject);
                            row.WuUpdateObject = null;
                        }
                    }
                    ReleaseCom(session);
                }
            }
            // These intermediate objects are released on every path. Only the session and the
            // per-row update objects are kept beyond this call.
            ReleaseCom(wuUpdates);
            ReleaseCom(searchResult);
            ReleaseCom(searcher);
            ReleaseCom(wuSm);
        }

        return results;
    }
}
