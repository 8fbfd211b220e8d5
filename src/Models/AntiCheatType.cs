/*
 * Names the anti-cheat system a game may use; default(AntiCheatType) is Unknown, which is distinct
 * from None.
 */
namespace TelneVia.Models;

public enum AntiCheatType
{
    Unknown,
    None,
    BattlEye,
    EasyAntiCheat,
    Vanguard,
    Ricochet,
    GameGuard,
    Arbiter,
    EaAntiCheat,
    NetEase,
    TencentAce,
    Other,
}
