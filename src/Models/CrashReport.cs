/*
 * Defines the JSON shape of a crash report, with every wire name fixed by JsonPropertyName so
 * renaming a C# member leaves the output unchanged. Nested blocks group the app, OS, hardware,
 * exception chain, breadcrumbs and dump details. The optional Exception and Dump blocks, and the
 * nullable dump fields, are left out of the JSON when null rather than written as null. WireKind
 * maps a CrashKind to the kind string, and any kind it does not list, Error included, gives
 * "error".
 */
using System.Text.Json.Serialization;

namespace TelneVia.Models;

public sealed class CrashReport
{
    /// <summary>
    /// Defaults to "crash" when it is not set, which matches WireKind(CrashKind.Crash).
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "crash";

    [JsonPropertyName("report_id")]
    public string ReportId { get; set; } = "";

    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; set; } = "";

    [JsonPropertyName("exception")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExceptionBlock? Exception { get; set; }

    /// <summary>
    /// App, Os and Hw start as empty blocks, so they are always written even when none of their
    /// fields are filled.
    /// </summary>
    [JsonPropertyName("app")]
    public AppBlock App { get; set; } = new();

    [JsonPropertyName("os")]
    public OsBlock Os { get; set; } = new();

    [JsonPropertyName("hw")]
    public HwBlock Hw { get; set; } = new();

    [JsonPropertyName("dump")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DumpMeta? Dump { get; set; }

    /// <summary>
    /// Breadcrumbs and LogTail default to empty, so they are written as [] and "" when unset,
    /// unlike Exception and Dump, which are dropped.
    /// </summary>
    [JsonPropertyName("breadcrumbs")]
    public List<Breadcrumb> Breadcrumbs { get; set; } = new();

    [JsonPropertyName("log_tail")]
    public string LogTail { get; set; } = "";

    /// <summary>Wire-format <c>kind</c> for a <see cref="CrashKind"/>.</summary>
    public static string WireKind(CrashKind kind) => kind switch
    {
        CrashKind.Crash => "crash",
        CrashKind.UncleanExit => "unclean_exit",
        CrashKind.Hang => "hang",
        CrashKind.Error => "error",
        _ => "error",
    };

    public sealed class AppBlock
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("uptime_s")]
        public long UptimeS { get; set; }

        /// <summary>
        /// Stays "steady" unless a caller sets another phase.
        /// </summary>
        [JsonPropertyName("startup_phase")]
        public string StartupPhase { get; set; } = "steady";
    }

    public sealed class OsBlock
    {
        [JsonPropertyName("build")]
        public string Build { get; set; } = "";

        [JsonPropertyName("display_version")]
        public string DisplayVersion { get; set; } = "";
    }

    public sealed class HwBlock
    {
        [JsonPropertyName("tier")]
        public string Tier { get; set; } = "";

        [JsonPropertyName("cpu_cores")]
        public int CpuCores { get; set; }

        [JsonPropertyName("ram_gb")]
        public int RamGb { get; set; }

        [JsonPropertyName("gpu_vendor")]
        public string GpuVendor { get; set; } = "";
    }

    public sealed class ExceptionBlock
    {
        [JsonPropertyName("chain")]
        public List<ExceptionEntry> Chain { get; set; } = new();
    }

    public sealed class ExceptionEntry
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";

        [JsonPropertyName("stack")]
        public List<string> Stack { get; set; } = new();
    }

    public sealed class Breadcrumb
    {
        [JsonPropertyName("t")]
        public double T { get; set; }

        [JsonPropertyName("cat")]
        public string Cat { get; set; } = "";

        [JsonPropertyName("msg")]
        public string Msg { get; set; } = "";
    }

    public sealed class DumpMeta
    {
        /// <summary>
        /// Present is always written, even when false, while the other dump fields drop out when
        /// null.
        /// </summary>
        [JsonPropertyName("present")]
        public bool Present { get; set; }

        [JsonPropertyName("exception_code")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ExceptionCode { get; set; }

        [JsonPropertyName("module")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Module { get; set; }

        /// <summary>
        /// Nullable so that an unknown size is omitted from the JSON rather than written as 0.
        /// </summary>
        [JsonPropertyName("size_kb")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? SizeKb { get; set; }
    }
}
