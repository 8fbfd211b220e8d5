using System.Windows;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// what the user picked on the move result window: just close it, open the account page, or pull this license only off this PC.
/// </summary>
public enum MoveResultChoice
{
    /// <summary>
    /// default value, so a window closed from its title bar reports Close.
    /// </summary>
    Close,
    OpenAccountPage,
    RemoveLocalOnly,
}

/// <summary>
/// the result step after the move dialog's OK - always reports the outcome before the window closes, so it doesn't just vanish.
/// the copy itself comes from <see cref="LicenseView.MoveCopy"/>; it also says whether the account page and the
/// "remove from this PC only" buttons are offered. this window is just its chrome.
/// </summary>
public partial class MoveResultWindow : Window
{
    public MoveResultChoice Choice { get; private set; }

    private MoveResultWindow(LicenseView.MoveCopy copy)
    {
        InitializeComponent();
        // a null title shows as an empty heading; the message is used as given.
        HeadingText.Text = copy.DialogTitle ?? "";
        MessageText.Text = copy.Message;
        // buttons not offered are collapsed, not hidden, so the remaining buttons close up to the
        // right.
        BtnAccount.Visibility = copy.OfferAccountPage ? Visibility.Visible : Visibility.Collapsed;
        BtnRemoveLocal.Visibility = copy.OfferLocalRemoval ? Visibility.Visible : Visibility.Collapsed;
        // same reasoning as the code card: the message can outgrow a small screen at larger text sizes.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 24);
    }

    /// <summary>the call site: owned by the given window when there is one, otherwise centered on the screen.</summary>
    internal static MoveResultChoice Show(Window? owner, LicenseView.MoveCopy copy)
    {
        var win = new MoveResultWindow(copy);
        // the owner is only set when one is given; otherwise the dialog centers on the screen
        // instead of its owner.
        if (owner != null) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // blocks until the window closes; Choice is then read from the closed window.
        win.ShowDialog();
        return win.Choice;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // guards against the event landing after the window is already gone.
        if (!IsLoaded) return;
        Choice = MoveResultChoice.Close;
        Close();
    }

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        Choice = MoveResultChoice.OpenAccountPage;
        Close();
    }

    private void RemoveLocal_Click(object sender, RoutedEventArgs e)
    {
        // each button records its choice before closing, since Show returns Choice once ShowDialog
        // ends.
        if (!IsLoaded) return;
        Choice = MoveResultChoice.RemoveLocalOnly;
        Close();
    }
}
