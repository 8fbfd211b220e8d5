/*
 * Lists self-update results, and the zero default is None.
 */
namespace TelneVia.Services;

public enum SelfUpdateOutcome { None, Succeeded, Failed, Unknown }
