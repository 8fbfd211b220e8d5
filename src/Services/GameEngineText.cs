using System.Globalization;
using System.Text;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The wording for what BRUTAL found out about a game's engine, and where it found it.
///
/// The name and the version come from the game's own files, or from the game catalog when no
/// engine file was read, and the line says which. The tooltip adds the statements
/// <see cref="EngineFacts"/> holds, each under its own source and date.
/// </summary>
public static class GameEngineText
{
    /// <summary>
    /// A bare line feed, not Environment.NewLine, so the tooltip text comes out the same on every
    /// machine.
    /// </summary>
    private const char NL = '\n';

    /// <summary>
    /// Line adds these suffixes. They must keep matching FilesClosing and CatalogClosing, which say
    /// the same thing at greater length.
    /// </summary>
    internal const string FilesSuffix = " (read from the game's files)";
    internal const string CatalogSuffix = " (from the game catalog)";
    internal const string OutsideHeading = "Outside the game";

    internal const string FilesClosing =
        "Read from the game's files. BRUTAL does not change how the game or the graphics "
        + "driver compiles shaders.";

    /// <summary>No engine file was read, so this is not BRUTAL reading the game's files.</summary>
    internal const string CatalogClosing =
        "From the game catalog, not read from this PC. BRUTAL does not change how the game or "
        + "the graphics driver compiles shaders.";

    /// <summary>
    /// Nothing is written when the reading is not fit to use on its own. That is a mobile game,
    /// a game with engine files under more than one known name, and one whose engine is unknown.
    /// </summary>
    public static EngineReading Resolve(GameCatalogEntry? g, EngineDetection? disk)
    {
        // A mobile entry gives no line even when engine files were read from disk.
        if (g is null || g.Mobile)
        {
            return EngineReading.None;
        }

        // Checked before IsFound. An ambiguous read must not fall back to the catalog's engine,
        // which could contradict the files on disk.
        if (disk?.Outcome == EngineReadOutcome.Ambiguous)
        {
            return EngineReading.None;
        }

        // Enum.IsDefined rejects a value cast from an out-of-range number, so only a named engine
        // is ever shown.
        if (disk is { IsFound: true } && Enum.IsDefined(disk.Engine))
        {
            // A null version turns into "". EngineName then prints the bare name with no trailing
            // space.
            return new EngineReading(disk.Engine, disk.Version ?? "", EngineSourceKind.GameFiles);
        }

        // A catalog reading never carries a version, since no file was read.
        if (g.Engine != GameEngine.Unknown && Enum.IsDefined(g.Engine))
        {
            return new EngineReading(g.Engine, "", EngineSourceKind.Catalog);
        }

        return EngineReading.None;
    }

    public static string EngineName(EngineReading r)
    {
        var name = GameEngineDetector.DisplayName(r.Engine);
        // An engine with no display name gives no line and, through Line, no tooltip.
        if (name.Length == 0)
        {
            return "";
        }

        return string.IsNullOrWhiteSpace(r.Version) ? name : $"{name} {r.Version.Trim()}";
    }

    /// <summary>The one line above the tweaks grid, marked in the place it came from.</summary>
    public static string Line(EngineReading r)
    {
        var name = EngineName(r);
        if (name.Length == 0)
        {
            return "";
        }

        return r.Source switch
        {
            EngineSourceKind.GameFiles => $"Engine: {name}" + FilesSuffix,
            EngineSourceKind.Catalog => $"Engine: {name}" + CatalogSuffix,
            _ => "",
        };
    }

    /// <remarks>
    /// Says outright that these are about the engine and not this game, so nothing reads as a
    /// statement about a game BRUTAL has measured and never has.
    /// </remarks>
    internal static string EngineHeading(GameEngine engine)
        => $"About {GameEngineDetector.DisplayName(engine)}, not this game specifically";

    /// <summary>What its line means, what it is based on, and that none of it changes this game.</summary>
    public static string Tooltip(
        EngineReading r,
        string? gpuVendor,
        GameLauncher? foundVia)
    {
        // Tooltip is empty whenever Line is empty, so a tooltip never shows without its line.
        if (Line(r).Length == 0)
        {
            return "";
        }

        var sb = new StringBuilder();

        var about = EngineFacts.For(r.Engine);
        if (about.Count > 0)
        {
            sb.Append(EngineHeading(r.Engine)).Append(NL);
            AppendFacts(sb, about);
            sb.Append(NL);
        }

        var outside = new List<EngineFact>();
        if (EngineFacts.AsdApplies(foundVia))
        {
            outside.Add(EngineFacts.AdvancedShaderDelivery);
        }

        // Trimmed and case-insensitive, so a vendor string like " nvidia " still matches.
        if (string.Equals(gpuVendor?.Trim(), "NVIDIA", StringComparison.OrdinalIgnoreCase))
        {
            outside.Add(EngineFacts.NvidiaShaderCache);
        }

        if (outside.Count > 0)
        {
            sb.Append(OutsideHeading).Append(NL);
            AppendFacts(sb, outside);
            sb.Append(NL);
        }

        // Any source other than Catalog takes the files wording. Only a reading that gave a Line
        // gets this far.
        sb.Append(r.Source == EngineSourceKind.Catalog ? CatalogClosing : FilesClosing);
        return sb.ToString();
    }

    /// <returns>
    /// The source and the date it was checked, with its address on the line under it so it can
    /// be opened.
    /// </returns>
    internal static string SourceLine(EngineFact f)
        => $"   Source: {f.Source}, checked {f.VerifiedOn.ToString(
            "d MMM yyyy", CultureInfo.InvariantCulture)}"
           + NL + "   " + f.Url;

    private static void AppendFacts(StringBuilder sb, IReadOnlyList<EngineFact> facts)
    {
        for (var i = 0; i < facts.Count; i++)
        {
            sb.Append("• ").Append(facts[i].Text).Append(NL);

            // The source is printed once, under the last fact of a run that shares a Url. For
            // example, facts with addresses A, A, B print a source after the second and after the
            // third. Only neighbouring facts are merged.
            if (i == facts.Count - 1 || facts[i + 1].Url != facts[i].Url)
            {
                sb.Append(SourceLine(facts[i])).Append(NL);
            }
        }
    }
}
