/*
 * Chooses the kind of Defender scan: quick, full or custom.
 */
namespace TelneVia.Models;

public enum DefenderScanType
{
    Quick,
    Full,
    Custom,
}
