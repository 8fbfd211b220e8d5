/*
 * Two enums describe a driver: the device category it serves and where its update stands.
 */
using Microsoft.Win32;

namespace TelneVia.Models;

public enum DriverCategory
{
    Display,
    Network,
    Audio,
    USB,
    Storage,
    Bluetooth,
    System,
    Other,
    /// <summary>
    /// Firmware follows Other, so its underlying value is 8 while Other keeps 7.
    /// </summary>
    Firmware,
}

public enum DriverUpdateStatus
{
    Unknown,
    UpToDate,
    UpdateAvailable,
    Outdated,
    Downloading,
    Installing,
    Failed,
    Updated,
    VendorDriverAvailable,
    DriverMissing,
    DeviceProblem,
}
