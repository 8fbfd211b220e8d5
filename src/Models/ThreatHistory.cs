namespace TelneVia.Models;

/// <summary>A threat reported by Windows Defender.</summary>
public class ThreatItem
{
    public string ThreatName { get; set; } = "";
    public long ThreatId { get; set; }
    public string Severity { get; set; } = "";
    /// <summary>
    /// Detection time is kept as preformatted text, so sorting on it is by string order, not by
    /// time.
    /// </summary>
    public string DetectedDisplay { get; set; } = "";
    public bool IsActive { get; set; }
}

/// <summary>An item in Defender's quarantine.</summary>
public class QuarantineItem
{
    public string Name { get; set; } = "";
    public string ThreatName { get; set; } = "";
    /// <summary>
    /// This is text, like DetectedDisplay.
    /// </summary>
    public string QuarantinedDisplay { get; set; } = "";
    /// <summary>The original line.</summary>
    public string RawLine { get; set; } = "";
}
