/*
 * Grades findings, with values rising from Info at 0 to High at 3.
 */
namespace TelneVia.Models;

public enum FindingSeverity
{
    Info,
    Low,
    Medium,
    High,
}
