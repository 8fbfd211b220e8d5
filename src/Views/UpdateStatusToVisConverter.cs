using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using TelneVia.Models;

namespace TelneVia.Views;

/// <summary>
/// Shows a driver row's "Download" button for the two statuses that point at the manufacturer's
/// site (<see cref="DriverInfo.ShowDownloadLink"/>): Outdated and VendorDriverAvailable.
/// </summary>
public sealed class UpdateStatusToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is DriverUpdateStatus.Outdated or DriverUpdateStatus.VendorDriverAvailable
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The binding is one-way; a write from the target never changes the driver.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
