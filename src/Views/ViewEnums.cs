/*
 * Lists the actions a view can offer, and the default is None.
 */
namespace TelneVia.Views;

public enum AvailableAction { None, Update, Retry, UpdateSelf, TryAgain }
