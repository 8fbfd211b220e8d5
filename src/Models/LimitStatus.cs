/*
 * Records whether a limit was measured, and the zero default is NotMeasured.
 */
namespace TelneVia.Models;

public enum LimitStatus { NotMeasured, Unreadable, Measured }
