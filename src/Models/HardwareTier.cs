/*
 * Ranks hardware in four tiers whose explicit values 0 to 3 rise from LOW to ULTRA.
 */
namespace TelneVia.Models;

public enum HardwareTier { LOW = 0, MID = 1, HIGH = 2, ULTRA = 3 }
