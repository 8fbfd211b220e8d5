namespace TelneVia.Models;

public enum DefenderVerdict
{
    Unknown,
    Protected,
    /// <summary>
    /// Another antivirus protects the machine.
    /// </summary>
    ProtectedByThirdParty,
    AttentionNeeded,
    /// <summary>
    /// We know something is there but not what KIND of thing, which deserves saying
    /// rather than being dressed up as either a threat or peace of mind.
    /// </summary>
    Unconfirmed,
}
