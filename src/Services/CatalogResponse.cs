namespace TelneVia.Services;

/// <summary>The answer of <c>POST /catalog/check</c>, as <see cref="CatalogService.CheckAsync"/>
/// reads it: the catalogue's version and build time and one row per app or driver it knows.</summary>
public sealed class CatalogResponse
{
    public int CatalogVersion { get; init; }
    public string? BuiltAt { get; init; }
    public List<CatalogItem> Results { get; } = new();
}

/// <summary>
/// One catalogue row. <see cref="Kind"/> is "app" or "driver"; for a driver <see cref="Id"/> is
/// the hardware id it was asked about. <see cref="InstallMethod"/> says how the download at
/// <see cref="DownloadUrl"/> installs: "pnputil" for a driver package (.cab, .zip) added with
/// pnputil, "msi" for a vendor installer run silently; "manual" (the default) means the user
/// fetches it from the vendor.
/// </summary>
public sealed class CatalogItem
{
    public string Kind { get; init; } = "";
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public string? Reason { get; init; }
    public string? InstalledVersion { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    public long SizeBytes { get; init; }
    public bool AutoInstallable { get; init; }
    public string InstallMethod { get; init; } = "manual";
    public string? Source { get; init; }
    public double Confidence { get; init; }
    public List<string> Notes { get; } = new();
}
