using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// the one-click move's code dialog: asks for the 6-digit code we emailed to the license's address before the license is
/// moved to another PC. the label says where the code was actually sent, a wrong/expired or locked code stays on screen
/// with an inline message instead of popping error boxes, and "resend code" just sends a fresh one without closing.
/// Submitting (Move/Enter) with any other outcome → OK with Result set. "Can't get to this email anymore?" → asks, then
/// closes with RemoveLocalRequested set. Cancel always just closes.
/// </summary>
public partial class MoveCodeWindow : Window
{
    /// <summary>
    /// the two callbacks own all server work; this window only shows their outcome and never
    /// retries on its own.
    /// </summary>
    private readonly Func<string, Task<UnbindResult>> _submit;
    private readonly Func<Task<(bool ok, string message)>> _resend;
    /// <summary>
    /// true while a submit or resend is awaited; every entry point checks it so a second click or
    /// Enter can't start a parallel request.
    /// </summary>
    private bool _busy;

    /// <summary>the result of the move, populated before OK closes the window. null if the user cancelled.</summary>
    public UnbindResult? Result { get; private set; }

    /// <summary>set when the user chose to take the license off this PC only; the caller checks this right after the dialog closes.</summary>
    public bool RemoveLocalRequested { get; private set; }

    /// <param name="maskedEmail">the server's masked copy of the address - only ever shown to say where the code went.</param>
    /// <param name="submit">run the move with the code (Move or Enter). Result is set for any outcome except a wrong/expired
    /// or locked code - those stay open with an inline message.</param>
    /// <param name="resend">ask for a fresh code (Resend): the card stays open and just shows inline status text.</param>
    public MoveCodeWindow(string maskedEmail,
        Func<string, Task<UnbindResult>> submit,
        Func<Task<(bool ok, string message)>> resend)
    {
        InitializeComponent();
        _submit = submit;
        _resend = resend;
        SentToText.Text = "We emailed a 6-digit code to " + maskedEmail;
        // cap the window's height to the free work area so the buttons and message never fall off the bottom edge on small screens.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 24);
        // drop the cursor straight into the code box once the window's up.
        Loaded += (_, _) => CodeBox.Focus();
    }

    /// <summary>whether the dialog stays open after a submit: a wrong/expired code or a locked code → stay open with an inline
    /// message (see InlineMessageFor); anything else → close with the result for the caller to report on.</summary>
    internal static bool StaysOpen(UnbindOutcome outcome) =>
        outcome is UnbindOutcome.BadCode or UnbindOutcome.Locked;

    /// <summary>the plain "what to do about it" words shown inline for those two stay-open cases.</summary>
    internal static string InlineMessageFor(UnbindOutcome outcome) => outcome switch
    {
        UnbindOutcome.BadCode => "That code didn't match or has expired. Check it and try again, or press Resend for a new one.",
        UnbindOutcome.Locked => "That code has had too many tries. Press Resend and we'll email you a new one.",
        _ => "",
    };

    /// <summary>
    /// the single switch for the busy state: all four buttons and the code box go off together, so
    /// nothing can change the code or close the window mid-request.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        BtnMove.IsEnabled = !busy;
        BtnResend.IsEnabled = !busy;
        BtnCancel.IsEnabled = !busy;
        BtnCantGetCode.IsEnabled = !busy;
        // the code box is locked too while a request is running
        CodeBox.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : Cursors.Arrow;
    }

    /// <summary>
    /// the error flag only swaps the brush resource; the text is always replaced, so one status
    /// line shows the latest message.
    /// </summary>
    private void Status(string msg, bool error)
    {
        StatusText.Text = msg;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty,
            error ? "DangerBrush" : "TextDimBrush");
    }

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        // a click that arrives before load or after close is ignored.
        if (!IsLoaded) return;
        await SubmitAsync();
    }

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (!IsLoaded) return;
        // Enter is marked handled so it doesn't reach another button; the task is discarded
        // because SubmitAsync catches the callback's failures itself.
        if (e.Key == Key.Enter) { e.Handled = true; _ = SubmitAsync(); }
    }

    private async Task SubmitAsync()
    {
        // re-entry guard: Enter and Move can both fire while a request is already awaited.
        if (_busy) return;
        var code = (CodeBox.Text ?? "").Trim();
        // exactly six ASCII digits after trimming, e.g. " 012345 " passes, "12345" or "12 345"
        // don't; nothing reaches the server otherwise.
        if (code.Length != 6 || !IsDigits(code))
        {
            Status("Enter the 6-digit code from your email.", true);
            CodeBox.Focus();
            return;
        }
        SetBusy(true);
        Status("Moving your license…", false);
        UnbindResult res;
        try { res = await _submit(code); }
        catch { res = new UnbindResult(UnbindOutcome.Unknown); }
        // busy is cleared before the close below, because OnClosing refuses to close while busy.
        SetBusy(false);
        // the window may have gone away during the await; touching it or setting DialogResult
        // afterwards is skipped.
        if (!IsLoaded) return;
        if (StaysOpen(res.Outcome))
        {
            // wrong/expired or locked codes don't close the dialog: one more try in place.
            Status(InlineMessageFor(res.Outcome), true);
            // the wrong code stays selected so typing replaces it.
            CodeBox.SelectAll();
            CodeBox.Focus();
            return;
        }
        // Result must be set before DialogResult, since setting DialogResult closes the dialog and
        // the caller reads Result straight after.
        Result = res;
        DialogResult = true;
        Close();
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy) return;
        SetBusy(true);
        Status("Sending a new code…", false);
        (bool ok, string message) res;
        // a thrown error is turned into a failed result with the same fallback text as an empty
        // server message.
        try { res = await _resend(); }
        catch { res = (false, "We couldn't send a new code. Please try again."); }
        SetBusy(false);
        if (!IsLoaded) return;
        if (res.ok)
        {
            // clear the box for the new code
            CodeBox.Text = "";
            Status("We emailed you a new code. Enter it above — it expires in 10 minutes.", false);
            CodeBox.Focus();
        }
        else Status(string.IsNullOrWhiteSpace(res.message) ? "We couldn't send a new code. Please try again." : res.message, true);
    }

    /// <summary>"Can't get to this email anymore?" - ask, then, only if yes, close for local removal.
    /// codes can only come to the email the server already has.</summary>
    private void CantGetCode_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy) return;
        var answer = MessageBox.Show(this,
            "Remove the license from this PC only?\n\nThis only removes the key from this PC. If our server still has it tied to this PC, another PC won't be able to use it until it's released at vendor.example/account (or by support@vendor.example).",
            "Remove from this PC only", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // anything but Yes, including the No default, keeps the dialog open.
        if (!ClosesForLocalRemoval(answer))
        {
            CodeBox.Focus();
            return;
        }
        RemoveLocalRequested = true;
        // DialogResult stays false, so the caller tells this apart from Cancel only by
        // RemoveLocalRequested.
        DialogResult = false;
        Close();
    }

    internal static bool ClosesForLocalRemoval(MessageBoxResult answer) => answer == MessageBoxResult.Yes;

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy) return;
        DialogResult = false;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // can't quit mid-move.
        if (_busy) { e.Cancel = true; return; }
        base.OnClosing(e);
    }

    private static bool IsDigits(string s)
    {
        foreach (var c in s)
            if (c < '0' || c > '9') return false;
        return true;
    }
}
