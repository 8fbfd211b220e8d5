/*
 * Describes an available update as plain settable properties; every string member defaults to
 * empty and History to an empty list, so none starts null.
 */
namespace TelneVia.Services;

public class UpdateInfo
{
    public bool IsNewer { get; set; }
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Changelog { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public List<ChangelogEntry> History { get; set; } = new();
    public long SizeBytes { get; set; }
    public bool Mandatory { get; set; }
    public string MinSupportedVersion { get; set; } = "";
}
