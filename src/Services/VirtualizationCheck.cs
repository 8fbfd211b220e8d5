/*
 * Gathers a snapshot of the machine's virtualization state and turns it into labelled display rows
 * and a one-sentence summary. Read calls VirtualizationRuntime for the hypervisor, VBS and HVCI,
 * then gathers the hypervisor launch type, the optional features, firmware CPU virtualization,
 * Vanguard, Secure Boot and the TPM from the registry, WMI and helper classes. Every read except
 * VirtualizationRuntime.Read is guarded, so a failure in one source turns into an Unreadable value
 * instead of aborting the whole reading. The pure mapping methods (FeatureFrom, FirmwareFrom,
 * SecureBootFrom, TpmFrom) turn raw values into enums, and the Text methods turn those enums into
 * the strings that Rows and Summary show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Reads what Windows itself reports about virtualization: the hypervisor, VBS and Memory
/// Integrity, the optional virtualization features, CPU virtualization in the firmware,
/// Secure Boot and the TPM.
/// </summary>
internal static class VirtualizationCheck
{
	/// <summary>Optional Windows features, by the names Win32_OptionalFeature reports.</summary>
	internal const string HypervisorPlatformFeature = "HypervisorPlatform";
	internal const string VirtualMachinePlatformFeature = "VirtualMachinePlatform";
	/// <summary>
	/// These three names serve both as the literals in the WQL query in ReadFeatures and as the
	/// dictionary keys looked up in Read, so changing one changes both.
	/// </summary>
	internal const string HyperVFeature = "Microsoft-Hyper-V-All";

	internal enum Feature
	{
		/// <summary>
		/// Unreadable is the first member of each enum here, so a default or zero value of any of
		/// them means Unreadable.
		/// </summary>
		Unreadable,
		Off,
		On,
		NotAvailable
	}

	internal enum FirmwareVirtualization
	{
		Unreadable,
		Off,
		On,
		/// <summary>
		/// Set only by FirmwareFrom when the hypervisor is running, without reading the firmware
		/// flag at all.
		/// </summary>
		InUseByWindows
	}

	internal enum Tpm
	{
		Unreadable,
		/// <summary>
		/// The TPM query succeeded but produced no instance, or an instance with all three values
		/// null.
		/// </summary>
		NotFound,
		Present,
		/// <summary>
		/// Requires both IsEnabled_InitialValue and IsActivated_InitialValue to be boxed true;
		/// anything else with a TPM present is Present.
		/// </summary>
		Ready
	}

	internal enum SecureBoot
	{
		Unreadable,
		Off,
		On
	}

	/// <summary>
	/// Win32_OptionalFeature's InstallState: 1 is enabled (On), 2 is disabled (Off) and
	/// 3 is absent (Not available).
	/// </summary>
	internal static Feature FeatureFrom(object installState) => ToLong(installState) switch
	{
		1 => Feature.On,
		2 => Feature.Off,
		3 => Feature.NotAvailable,
		_ => Feature.Unreadable
	};

	/// <summary>
	/// While Windows' hypervisor is running, virtualization is, necessarily, in use by it, and
	/// the firmware's own setting is moot beyond that.
	/// </summary>
	internal static FirmwareVirtualization FirmwareFrom(
		VirtualizationRuntime.Running hypervisor, Func<object> readFirmwareEnabled)
	{
		// A running hypervisor short-circuits, so the firmware delegate is never invoked in that
		// case.
		if (hypervisor == VirtualizationRuntime.Running.Yes)
		{
			return FirmwareVirtualization.InUseByWindows;
		}
		// Any state other than Yes or No, such as a failed read, also skips the firmware query.
		if (hypervisor != VirtualizationRuntime.Running.No)
		{
			return FirmwareVirtualization.Unreadable;
		}
		try
		{
			var value = readFirmwareEnabled();
			// Only a boxed bool counts; null from a missing processor or property, or any other
			// type, becomes Unreadable.
			return value is bool b ? b ? FirmwareVirtualization.On : FirmwareVirtualization.Off
				: FirmwareVirtualization.Unreadable;
		}
		catch
		{
			// Catches exceptions thrown by the delegate, which is how WMI failures in
			// ReadFirmwareVirtualization end up here.
			return FirmwareVirtualization.Unreadable;
		}
	}

	/// <summary>
	/// Fed the registry value UEFISecureBootEnabled; a missing key or value arrives as null, and
	/// ToLong maps it to the Unreadable arm.
	/// </summary>
	internal static SecureBoot SecureBootFrom(object value) => ToLong(value) switch
	{
		0 => SecureBoot.Off,
		1 => SecureBoot.On,
		_ => SecureBoot.Unreadable
	};

	/// <summary>
	/// SpecVersion is the text form Win32_Tpm reports, which is comma-separated, e.g. "2.0, 0, 1.38".
	/// </summary>
	internal static (Tpm State, string? Version) TpmFrom(bool queried, object? isEnabled, object? isActivated, object? specVersion)
	{
		if (!queried)
		{
			return (Tpm.Unreadable, null);
		}
		// Used when the query found no instance; ReadTpm passes three nulls for that.
		if (isEnabled is null && isActivated is null && specVersion is null)
		{
			return (Tpm.NotFound, null);
		}
		var spec = specVersion as string;
		// For "2.0, 0, 1.38" the first segment trimmed gives "2.0"; text without a comma is kept
		// whole, and a blank result becomes a null version.
		var v = spec?.Split(',')[0].Trim();
		return (isEnabled is true && isActivated is true ? Tpm.Ready : Tpm.Present,
			string.IsNullOrWhiteSpace(v) ? null : v);
	}

	/// <summary>
	/// Convert.ToInt64 accepts numeric types and numeric strings; a format, overflow or cast
	/// failure returns null, so each switch falls to its Unreadable arm.
	/// </summary>
	private static long? ToLong(object? v)
	{
		try
		{
			return v is null ? null : Convert.ToInt64(v);
		}
		catch
		{
			return null;
		}
	}

	internal static string RunningText(VirtualizationRuntime.Running r) => r switch
	{
		VirtualizationRuntime.Running.Yes => "Running",
		VirtualizationRuntime.Running.No => "Not running",
		_ => "Couldn't read"
	};

	internal static string FeatureText(Feature f) => f switch
	{
		Feature.On => "On",
		Feature.Off => "Off",
		Feature.NotAvailable => "Not on this edition",
		_ => "Couldn't read"
	};

	/// <summary>What Windows' hypervisor is set to do at the next boot.</summary>
	internal static string LaunchTypeText(RegistryOptimizer.BootFlagState s) => s switch
	{
		RegistryOptimizer.BootFlagState.Auto => "Auto",
		RegistryOptimizer.BootFlagState.Off => "Off",
		RegistryOptimizer.BootFlagState.Absent => "Not set",
		_ => "Couldn't read"
	};

	internal static string FirmwareText(FirmwareVirtualization f) => f switch
	{
		FirmwareVirtualization.On => "On",
		FirmwareVirtualization.Off => "Off in the BIOS/UEFI",
		FirmwareVirtualization.InUseByWindows => "In use by Windows' hypervisor",
		_ => "Couldn't read"
	};

	internal static string VanguardText(Module11Consent.Vanguard v) => v switch
	{
		Module11Consent.Vanguard.Present => "Installed",
		Module11Consent.Vanguard.Absent => "Not installed",
		_ => "Couldn't check"
	};

	internal static string SecureBootText(SecureBoot s) => s switch
	{
		SecureBoot.On => "On",
		SecureBoot.Off => "Off",
		_ => "Couldn't read"
	};

	internal static string TpmText(Tpm t, string? version) => t switch
	{
		Tpm.Ready => version is null ? "TPM ready" : $"TPM {version} ready",
		Tpm.Present => version is null ? "TPM not ready" : $"TPM {version} not ready",
		Tpm.NotFound => "no TPM found",
		_ => "TPM couldn't be read"
	};

	/// <summary>
	/// Tip is optional hover text; the Riot Vanguard row is the only one built without it.
	/// </summary>
	internal readonly record struct Row(string Label, string Value, string? Tip = null);

	/// <summary>
	/// Immutable bundle of every value Read gathers, consumed by Rows and Summary.
	/// </summary>
	internal sealed record Reading(VirtualizationRuntime.Reading Runtime,
		RegistryOptimizer.BootFlagState LaunchType, Feature HypervisorPlatform, Feature VirtualMachinePlatform,
		Feature HyperV, FirmwareVirtualization CpuVirtualization, Module11Consent.Vanguard Vanguard,
		SecureBoot SecureBootState, Tpm TpmState, string? TpmVersion);

	/// <summary>
	/// Row order is fixed; two rows combine values, the hypervisor with its boot setting, and
	/// Secure Boot with the TPM text.
	/// </summary>
	internal static IReadOnlyList<Row> Rows(Reading r) =>
	[
		new("VBS", RunningText(r.Runtime.Vbs), "Virtualization-based security, as Windows is running it now"),
		new("Memory Integrity", RunningText(r.Runtime.Hvci), "Core isolation's Memory Integrity (HVCI), as Windows is running it now"),
		new("Windows hypervisor", $"{RunningText(r.Runtime.Hypervisor)} · at boot: {LaunchTypeText(r.LaunchType)}",
			"Whether Windows' own hypervisor is running now. \"At boot\" is the boot setting hypervisorlaunchtype: what Windows does at the next start, not what it is doing now"),
		new("Hypervisor Platform", FeatureText(r.HypervisorPlatform), "Windows optional feature: Windows Hypervisor Platform"),
		new("VM Platform", FeatureText(r.VirtualMachinePlatform), "Windows optional feature: Virtual Machine Platform"),
		new("Hyper-V", FeatureText(r.HyperV), "Windows optional feature: Hyper-V"),
		new("CPU virtualization", FirmwareText(r.CpuVirtualization), "VT-x / AMD-V, which Android emulators need"),
		new("Riot Vanguard", VanguardText(r.Vanguard)),
		new("Secure Boot", $"{SecureBootText(r.SecureBootState)} · {TpmText(r.TpmState, r.TpmVersion)}", "Secure Boot, and the TPM")
	];

	/// <summary>The plain-English read-out, headed to someone running an emulator or a VM.</summary>
	internal static string Summary(Reading r) => r.Runtime.Hypervisor switch
	{
		VirtualizationRuntime.Running.Yes => "Windows' hypervisor is running, so an emulator has to support running alongside it.",
		VirtualizationRuntime.Running.No => r.CpuVirtualization == FirmwareVirtualization.Off
			? "CPU virtualization is off in the BIOS/UEFI. Android emulators need it on."
			: r.CpuVirtualization == FirmwareVirtualization.On
				? "Windows' hypervisor isn't running, and CPU virtualization is on."
				: "Windows' hypervisor isn't running. We couldn't read whether CPU virtualization is on.",
		_ => "We couldn't read whether Windows' hypervisor is running."
	};

	internal static Reading Read()
	{
		// Read first because FirmwareFrom decides from runtime.Hypervisor whether to query the
		// firmware flag.
		var runtime = VirtualizationRuntime.Read();

		RegistryOptimizer.BootFlagState launchType;
		try
		{
			launchType = RegistryOptimizer.ReadHypervisorLaunchType();
		}
		catch
		{
			launchType = RegistryOptimizer.BootFlagState.Unreadable;
		}

		var features = ReadFeatures();

		// The method group is passed rather than its result, so the Win32_Processor query runs
		// only when the hypervisor is reported not running.
		var firmware = FirmwareFrom(runtime.Hypervisor, ReadFirmwareVirtualization);

		Module11Consent.Vanguard vanguard;
		try
		{
			vanguard = Module11Consent.ReadVanguard();
		}
		catch
		{
			vanguard = Module11Consent.Vanguard.Unreadable;
		}

		SecureBoot secureBoot;
		try
		{
			// OpenSubKey returns null for a missing key, and the null-conditional call then hands
			// null to SecureBootFrom.
			using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
			secureBoot = SecureBootFrom(key?.GetValue("UEFISecureBootEnabled"));
		}
		catch
		{
			secureBoot = SecureBoot.Unreadable;
		}

		var (tpm, tpmVersion) = ReadTpm();

		return new Reading(runtime, launchType,
			F(HypervisorPlatformFeature), F(VirtualMachinePlatformFeature), F(HyperVFeature),
			firmware, vanguard, secureBoot, tpm, tpmVersion);

		// If ReadFeatures failed and returned an empty dictionary, all three features fall back to
		// Unreadable here.
		Feature F(string name) => features.GetValueOrDefault(name, Feature.Unreadable);
	}

	/// <summary>Win32_OptionalFeature returns nothing at all naming a feature that isn't present.</summary>
	private static Dictionary<string, Feature> ReadFeatures()
	{
		// Case-insensitive, so names WMI returns in different casing still match the constants.
		var result = new Dictionary<string, Feature>(StringComparer.OrdinalIgnoreCase);
		try
		{
			using var searcher = new System.Management.ManagementObjectSearcher(
				$"SELECT Name, InstallState FROM Win32_OptionalFeature WHERE Name = '{HypervisorPlatformFeature}' OR Name = '{VirtualMachinePlatformFeature}' OR Name = '{HyperVFeature}'");
			// Bounds the wait on WMI; a timeout throws into the catch below, which empties the
			// result.
			searcher.Options.Timeout = TimeSpan.FromSeconds(15);
			using var results = searcher.Get();
			foreach (System.Management.ManagementObject o in results)
			{
				// Each ManagementObject is disposed once its two properties have been read.
				using (o)
				{
					if (o["Name"] is string name)
					{
						// A repeated name overwrites the earlier entry.
						result[name] = FeatureFrom(o["InstallState"]);
					}
				}
			}
			// A feature with nothing behind it isn't on this edition at all.
			foreach (var missing in new[] { HypervisorPlatformFeature, VirtualMachinePlatformFeature, HyperVFeature })
			{
				// Runs only after a successful query, so a failed query is never mistaken for
				// features being absent.
				if (!result.ContainsKey(missing))
				{
					result[missing] = Feature.NotAvailable;
				}
			}
		}
		catch
		{
			// Drops any partial results so none of them mix with the failure; Read then reports
			// every feature as Unreadable.
			result.Clear();
		}
		return result;
	}

	/// <summary>
	/// Has no catch of its own; exceptions propagate to the catch in FirmwareFrom.
	/// </summary>
	private static object? ReadFirmwareVirtualization()
	{
		using var searcher = new System.Management.ManagementObjectSearcher(
			"SELECT VirtualizationFirmwareEnabled FROM Win32_Processor");
		searcher.Options.Timeout = TimeSpan.FromSeconds(10);
		using var results = searcher.Get();
		// Only the first processor instance is read; none gives null, which FirmwareFrom reports
		// as Unreadable.
		using var processor = results.Cast<System.Management.ManagementObject>().FirstOrDefault();
		return processor?["VirtualizationFirmwareEnabled"];
	}

	private static (Tpm State, string? Version) ReadTpm()
	{
		try
		{
			// Win32_Tpm lives in its own namespace, not the default root\CIMV2 the other queries
			// use.
			using var searcher = new System.Management.ManagementObjectSearcher(
				@"root\CIMV2\Security\MicrosoftTpm", "SELECT IsEnabled_InitialValue, IsActivated_InitialValue, SpecVersion FROM Win32_Tpm");
			searcher.Options.Timeout = TimeSpan.FromSeconds(10);
			using var results = searcher.Get();
			using var tpm = results.Cast<System.Management.ManagementObject>().FirstOrDefault();
			if (tpm is null)
			{
				// A successful query with no TPM instance maps to NotFound.
				return TpmFrom(true, null, null, null);
			}
			return TpmFrom(true, tpm["IsEnabled_InitialValue"], tpm["IsActivated_InitialValue"], tpm["SpecVersion"]);
		}
		catch
		{
			// A failed query maps to Unreadable rather than NotFound.
			return TpmFrom(false, null, null, null);
		}
	}
}
