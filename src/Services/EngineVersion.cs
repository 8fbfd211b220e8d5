/*
 * Record of engine, version text and reading source; None means no reading, Unknown engine.
 */
using System.IO;
using TelneVia.Models;

namespace TelneVia.Services;

public sealed record EngineReading(
    GameEngine Engine,
    string Version,
    EngineSourceKind Source)
{
    public static readonly EngineReading None =
        new(GameEngine.Unknown, "", EngineSourceKind.None);
}
