/*
 * Converts one dynamically typed Windows Update driver entry into a DriverInfo. Each property is
 * read inside its own try/catch, so a missing or failing property leaves only that field at its
 * default. The title string drives the device-name fallback, version, category and manufacturer.
 * Hardware ID and driver date fall back to nested entry collections, and the original update
 * object is stored on the result.
 */
using System;
using System.Collections.Generic;
using System.Management;
using TelneVia.Models;

namespace TelneVia.Services
{
    public partial class DriverService
    {
        /// <summary>
        /// Every member access on the dynamic parameter is bound at runtime, so an absent property
        /// throws instead of failing to compile; that is why each read is guarded separately.
        /// </summary>
        private DriverInfo? ParseWuUpdate(dynamic update)
        {
            // A null Title becomes an empty string, so the later Split, Contains and
            // ToLowerInvariant calls never see null.
            string fullTitle = update.Title?.ToString() ?? "";
            string deviceName = "";
            
            // Try to extract Device Name from the driver model
            try
            {
                if (update.DriverModel != null)
                {
                    deviceName = update.DriverModel.ToString();
                }
            }
            catch { }
            
            // If empty, parse the title after '-'
            if (string.IsNullOrEmpty(deviceName) && fullTitle.Contains(" - "))
            {
                var parts = fullTitle.Split(" - ");
                // The last segment is taken, so "Vendor - Audio - 10.0.1" gives a device name of
                // "10.0.1", the same text the version step below picks up.
                deviceName = parts[parts.Length - 1].Trim();
            }
            
            // Try to extract Hardware ID
            string? hardwareId = null;
            try
            {
                if (update.DriverHardwareID != null)
                {
                    hardwareId = update.DriverHardwareID.ToString();
                }
            }
            catch { }
            
            // Fallback: Check WindowsDriverUpdateEntries for hardware IDs
            if (string.IsNullOrEmpty(hardwareId))
            {
                // The try wraps the whole loop, so an exception on one entry ends the search for
                // all remaining entries.
                try
                {
                    var winUpdatesObj = update.WindowsDriverUpdateEntries;
                    if (winUpdatesObj != null)
                    {
                        var updatesList = winUpdatesObj as System.Collections.IEnumerable;
                        if (updatesList != null)
                        {
                            foreach (dynamic upd in updatesList)
                            {
                                // The first entry with a non-empty hardware ID wins; entries with
                                // a null ID just leave hardwareId null and the loop continues.
                                hardwareId = upd.DriverHardwareID?.ToString();
                                if (!string.IsNullOrEmpty(hardwareId))
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Try to get actual Driver Date
            DateTime? driverDate = null;
            try
            {
                if (update.DriverVerDate != null)
                {
                    // The explicit cast throws if the value is not a DateTime, and the catch then
                    // leaves driverDate null so the bundled fallback runs.
                    driverDate = (DateTime)update.DriverVerDate;
                }
            }
            catch { }

            // Fallback: Check BundledUpdates for driver dates
            if (driverDate == null)
            {
                try
                {
                    var bundledObj = update.BundledUpdates;
                    if (bundledObj != null)
                    {
                        var bundledList = bundledObj as System.Collections.IEnumerable;
                        if (bundledList != null)
                        {
                            foreach (dynamic upd in bundledList)
                            {
                                // Unlike the hardware ID loop, each entry has its own try, so one
                                // failing bundled entry does not stop the search.
                                try 
                                {
                                    if (upd.DriverVerDate != null) 
                                    {
                                        driverDate = (DateTime)upd.DriverVerDate;
                                        break;
                                    }
                                } catch { }
                            }
                        }
                    }
                }
                catch { }
            }

            // Try to extract version from the last part of the title
            string? newVersion = null;
            var titleParts = fullTitle.Split(" - ");
            if (titleParts.Length > 1)
            {
                string lastPart = titleParts[titleParts.Length - 1].Trim();
                // Example: "Vendor - Display - 31.0.15.1234" yields "31.0.15.1234", while "Vendor
                // - Display" yields "Display", which fails the digit test and leaves the version
                // null.
                if (lastPart.Length > 0 && char.IsDigit(lastPart[0]) && lastPart.Contains('.'))
                {
                    newVersion = lastPart;
                }
            }

            // Extract Size
            long sizeBytes = 0;
            // A missing or non-numeric size leaves 0 bytes.
            try { sizeBytes = (long)update.MaxDownloadSize; } catch { }
            
            // Categorization
            var category = DriverCategory.Other;
            var titleLower = fullTitle.ToLowerInvariant();
            // The checks are plain substring tests taken in order, and the first match wins: a
            // title containing both "amd" and "audio" becomes Display, and one with both "usb" and
            // "bluetooth" becomes USB.
            if (titleLower.Contains("display") || titleLower.Contains("graphics") || titleLower.Contains("nvidia") || titleLower.Contains("amd") || titleLower.Contains("radeon") || (titleLower.Contains("intel") && titleLower.Contains("hd graphics")))
                category = DriverCategory.Display;
            else if (titleLower.Contains("network") || titleLower.Contains("ethernet") || titleLower.Contains("wifi") || titleLower.Contains("wi-fi"))
                category = DriverCategory.Network;
            else if (titleLower.Contains("audio") || titleLower.Contains("sound") || titleLower.Contains("realtek"))
                category = DriverCategory.Audio;
            else if (titleLower.Contains("usb") || titleLower.Contains("hid"))
                category = DriverCategory.USB;
            else if (titleLower.Contains("bluetooth"))
                category = DriverCategory.Bluetooth;
            else if (titleLower.Contains("disk") || titleLower.Contains("storage") || titleLower.Contains("nvme") || titleLower.Contains("sata"))
                category = DriverCategory.Storage;
            else if (titleLower.Contains("firmware") || titleLower.Contains(" - system firmware") || titleLower.Contains("uefi") || titleLower.Contains("bios"))
                category = DriverCategory.Firmware;

            // Manufacturer is the first " - " segment, e.g. "Vendor" from "Vendor - Audio -
            // 10.0.1", and "Unknown" when the title has no separator.
            return new DriverInfo
            {
                DeviceName = deviceName,
                UpdateTitle = fullTitle,
                NewVersion = newVersion,
                NewDriverDate = driverDate,
                UpdateSizeBytes = sizeBytes,
                Category = category,
                Manufacturer = fullTitle.Contains(" - ") ? fullTitle.Split(" - ")[0].Trim() : "Unknown",
                WuUpdateObject = update,
                WuDriverHardwareId = hardwareId
            };
        }
    }
}
