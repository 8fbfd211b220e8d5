/*
 * Lists update check results, and the zero default is NotChecked.
 */
namespace TelneVia.Services;

public enum UpdateCheckOutcome { NotChecked, UpToDate, UpdateAvailable, CouldNotCheck }
