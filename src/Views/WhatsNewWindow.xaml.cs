using System.Windows;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// The release notes that ship with this build, shown once after an upgrade: a heading, the
/// version and date, and one line per note.
/// </summary>
public partial class WhatsNewWindow : Window
{
    private WhatsNewWindow(BundledReleaseNotes notes)
    {
        InitializeComponent();
        HeadingText.Text = string.IsNullOrWhiteSpace(notes.Title) ? "What's new in this version" : notes.Title;
        VersionText.Text = string.IsNullOrWhiteSpace(notes.Date) ? "v" + notes.Version : $"v{notes.Version} · {notes.Date}";
        NotesList.ItemsSource = notes.Notes;
        // A long list scrolls instead of running off a small screen.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 24);
    }

    /// <summary>
    /// Shows the notes over <paramref name="owner"/> without blocking it, so the app stays usable
    /// while they are open.
    /// </summary>
    internal static void ShowFor(BundledReleaseNotes notes, Window owner)
    {
        var win = new WhatsNewWindow(notes);
        // An owner that is not on screen yet can't own a window; the notes then center on the screen.
        if (owner != null && owner.IsVisible) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.Show();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
