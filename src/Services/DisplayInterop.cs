/*
 * Defines two display interfaces whose calls return int status codes and pass readings through out
 * parameters, along with the variable refresh states a display can be in.
 */
using System.Collections.Generic;

namespace TelneVia.Services;

internal interface IAdlDisplays
{
    int Open();
    int Adapters(out IReadOnlyList<AdlAdapter> adapters);
    int Displays(int adapterIndex, out IReadOnlyList<AdlDisplay> displays);
    int FreeSyncCap(int adapterIndex, int displayIndex, out VariableRefreshCheck.AdlCaps cap);
    int FreeSyncState(int adapterIndex, int displayIndex, out int current, out int minMicroHz, out int maxMicroHz);
    void Close();
}

internal interface INvapiDisplays
{
    int Initialize();
    /// <summary>
    /// Maps a GDI display name to the uint id that VrrInfo and MonitorCaps take.
    /// </summary>
    int DisplayIdByName(string gdiName, out uint displayId);
    int VrrInfo(uint displayId, out uint flags);
    int MonitorCaps(uint displayId, out bool valid, out byte caps);
    void Unload();
}

public enum VrrState { Unknown, NotSupported, Off, On }
