/*
 * Holds one display line as a value: its text, a tip and a ClockLimitTone.
 */
namespace TelneVia.Services;

public readonly record struct ClockLimitLine(string Text, string Tip, ClockLimitTone Tone);
