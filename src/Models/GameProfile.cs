/*
 * Enumerates game profile levels, launchers and engines, and GameEngine defaults to Unknown.
 */
namespace TelneVia.Models;

public enum GameProfileLevel { Performance, Balanced, Quality }
public enum GameLauncher { Steam, Epic, GOG, Riot, BattleNet, Xbox, Standalone, EA, Ubisoft }

public enum GameEngine { Unknown, Unreal, Unity, Source2 }
