using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// What the makers of a game engine, Microsoft and NVIDIA say in their own documentation about
/// shader and pipeline compilation, each with its source, its address and the date it was checked.
/// Nothing here is measured for the user and no number is promised.
/// </summary>
public static class EngineFacts
{
    /// <summary>
    /// The page address shown under every Unreal fact. Both facts share it, so the tooltip prints
    /// it once, after the second.
    /// </summary>
    internal const string EpicPsoCaches =
        "https://dev.epicgames.com/documentation/en-us/unreal-engine/optimizing-rendering-with-pso-caches-in-unreal-engine";

    internal const string UnityPreventStutter =
        "https://docs.unity.com/en-us/engine/current/manual/materials-and-shaders/shaders/shader-troubleshooting/shader-reduce-stalling/shader-prevent-stutter";

    /// <summary>
    /// Kept apart from UnityPreventStutter, so each Unity fact gets its own source line in the
    /// tooltip.
    /// </summary>
    internal const string UnityWarmUp =
        "https://docs.unity.com/en-us/engine/current/manual/materials-and-shaders/shaders/shader-troubleshooting/shader-reduce-stalling/shader-prevent-stutter/shader-pso-trace-warming/shader-prewarm";

    internal const string MicrosoftAsd =
        "https://devblogs.microsoft.com/directx/advanced-shader-delivery-is-available-now-across-hardware";

    /// <summary>
    /// Tied to the driver release notes named in NvidiaShaderCache's source, so the address and the
    /// wording have to change together.
    /// </summary>
    internal const string NvidiaReleaseNotes =
        "https://us.download.nvidia.com/Windows/496.13/496.13-win11-win10-release-notes.pdf";

    /// <summary>
    /// Both Unreal facts take this source and the one address, which is what lets the tooltip group
    /// them under a single source line.
    /// </summary>
    private const string EpicCachesSource =
        "Epic Games, Unreal Engine documentation: \"Optimizing Rendering With PSO Caches "
        + "in Unreal Engine\"";

    private const string UnityStutterSource =
        "Unity manual: \"Prevent shader stutters\"";

    private const string UnityWarmUpSource =
        "Unity manual: \"Warm up PSOs\"";

    /// <summary>
    /// One date stamped on every fact. Changing it re-dates them all, so it only moves once every
    /// address has been opened again.
    /// </summary>
    internal static readonly DateOnly Checked = new(2026, 10, 28);

    /// <summary>
    /// The engine maker's own statements, per engine. Source 2 has none.
    /// </summary>
    public static readonly IReadOnlyDictionary<GameEngine, IReadOnlyList<EngineFact>> ByEngine =
        new Dictionary<GameEngine, IReadOnlyList<EngineFact>>
        {
            [GameEngine.Unreal] = new[]
            {
                new EngineFact(
                    "On DirectX 12 and Vulkan, Unreal Engine renders with pipeline state "
                    + "objects (PSOs), packages of GPU state. Epic notes that generating a "
                    + "new one on demand can take 100 milliseconds or more.",
                    EpicCachesSource, EpicPsoCaches, Checked),
                new EngineFact(
                    "A developer can record the PSOs a game draws and ship them with it as a "
                    + "PSO cache, so they are generated well before they are needed.",
                    EpicCachesSource, EpicPsoCaches, Checked),
            },
            [GameEngine.Unity] = new[]
            {
                new EngineFact(
                    "Unity notes that a game can stutter the first time it uses a shader "
                    + "variant.",
                    UnityStutterSource, UnityPreventStutter, Checked),
                new EngineFact(
                    "A developer can warm up shaders and PSOs before they are first needed, "
                    + "usually during a loading screen, so the graphics driver caches them "
                    + "to disk.",
                    UnityWarmUpSource, UnityWarmUp, Checked),
            },
            [GameEngine.Source2] = Array.Empty<EngineFact>(),
        };

    /// <summary>
    /// Microsoft's own precompiled shader file comes on with the game, and is not something the
    /// driver builds, so whether it applies turns on how the game was delivered.
    /// </summary>
    public static readonly EngineFact AdvancedShaderDelivery = new(
        "Microsoft's Advanced Shader Delivery installs precompiled shaders when a game is "
        + "downloaded, for titles that support it, through the Xbox PC app and the "
        + "Microsoft Store. It needs Windows 11 24H2 or later and a supported GPU and "
        + "driver: AMD RDNA 1 to RDNA 4; Intel Arc B570 and B580, Core Ultra Series 2 and "
        + "Series 3; all NVIDIA RTX GPUs; Qualcomm Snapdragon X2.",
        "Microsoft DirectX Developer Blog, 21 Oct 2026: \"Advanced Shader Delivery is "
        + "Available Now Across Hardware and Coming Soon to Other Storefronts\"",
        MicrosoftAsd, Checked);

    /// <summary>
    /// Not an engine fact, so it is not in <see cref="ByEngine"/>. The driver's cache and its
    /// size apply to whichever game runs, so it shows whatever the engine, for an NVIDIA GPU.
    /// What it is named is what the driver already calls it, in its own release notes below,
    /// which is also shown as where the rest of this text comes from.
    /// </summary>
    public static readonly EngineFact NvidiaShaderCache = new(
        "NVIDIA's driver stores shader compiles on disk. Shader Cache Size in the NVIDIA "
        + "Control Panel (Manage 3D Settings) sets the most disk space it may use.",
        "NVIDIA, Release 495 driver release notes (version 496.13, 12 Oct 2021)",
        NvidiaReleaseNotes, Checked);

    /// <summary>
    /// The same text under every engine would say nothing about the game, so this applies only
    /// to a game that came through the Xbox app or the Microsoft Store, which is the packaging
    /// Microsoft's Advanced Shader Delivery runs under.
    /// </summary>
    public static bool AsdApplies(GameLauncher? foundVia) => foundVia == GameLauncher.Xbox;

    /// <returns>An empty list for Source 2 and for any engine without stored facts.</returns>
    public static IReadOnlyList<EngineFact> For(GameEngine engine)
        => ByEngine.TryGetValue(engine, out var facts) ? facts : Array.Empty<EngineFact>();

    /// <summary>Every stored fact, for checking them all are real and linked.</summary>
    public static IEnumerable<EngineFact> All =>
        ByEngine.Values.SelectMany(f => f).Concat(new[] { AdvancedShaderDelivery, NvidiaShaderCache });
}
