namespace TelneVia.Models;

/// <summary>Which well-known location a leftover directory was found under.</summary>
public enum LeftoverScope
{
    /// <summary>
    /// Which well-known folder each scope maps to is decided where leftovers are scanned, not here.
    /// </summary>
    Roaming,
    Local,
    LocalLow,
    ProgramData,
    ProgramFiles,
    ProgramFilesX86,
}

/// <summary>
/// High is the default value here, so an unset confidence reads as High.
/// </summary>
public enum LeftoverConfidence { High, Medium, Low }

public enum LeftoverState { Pending, Wiping, Wiped, Failed }
