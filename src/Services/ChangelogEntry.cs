/*
 * Holds one release's version, date and notes, all defaulting to empty.
 */
namespace TelneVia.Services;

public class ChangelogEntry
{
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public List<string> Notes { get; set; } = new();
}
