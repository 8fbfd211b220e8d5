namespace TelneVia.Views;

/// <summary>
/// Interne Daten-Klasse für eine Treiber-Installation.
/// </summary>
internal sealed record DriverInstallRequest(string DeviceId, string DeviceName);
