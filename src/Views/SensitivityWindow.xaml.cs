/*
 * Converts a mouse sensitivity from one game to another using a fixed table of yaw values, with a
 * custom yaw box for unlisted games. Loading, text edits, combo changes and Enter all run
 * Recalculate, which checks DPI, then sensitivity, then the source yaw, stopping at the first bad
 * input with a prompt or warning. Once those pass it shows eDPI, cm/360 and inches, then works out
 * the target sensitivity that keeps the same turn per mouse count. Each run either rebuilds
 * _summary or sets it to null, and the copy button only copies a non-empty summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelneVia.Services;

namespace TelneVia.Views
{
    /// <summary>
    /// Sensitivity Converter. Pure local math: given mouse DPI, your sensitivity in
    /// your game, and the yaw of each game, it works out cm/360 for both ends and
    /// lets you type the target game's sensitivity.
    /// </summary>
    public partial class SensitivityWindow : Window
    {
        /// <summary>
        /// Inclusive bounds passed to TryNumber; values outside them are rejected, not clamped.
        /// </summary>
        private const double MinDpi = 50, MaxDpi = 60000;
        private const double MinSens = 0.0001, MaxSens = 1000;
        /// <summary>
        /// A positive minimum keeps every yaw above zero, so CountsPer360 and the conversion ratio
        /// never divide by zero.
        /// </summary>
        private const double MinYaw = 0.000001, MaxYaw = 10;
        private const double CmPerInch = 2.54;

        // Yaw = degrees of camera turn per mouse count at sensitivity 1. cm/360 is
        //   360 / (DPI x sens x yaw) x 2.54
        private static readonly GameYaw[] Games =
        {
            new GameYaw("Counter-Strike 2 / CS:GO", 0.022),
            new GameYaw("Apex Legends", 0.022),
            new GameYaw("Team Fortress 2", 0.022),
            new GameYaw("VALORANT", 0.07),
            new GameYaw("Overwatch 2", 0.0066),
            new GameYaw("Call of Duty (MW 2019 and later)", 0.0066, "hipfire — ADS has its own multiplier"),
            new GameYaw("Custom yaw…", 0)
        };

        // Smallest and largest real yaw among the listed games — what the custom-yaw
        // prompt quotes, so typing a number right in that range works.
        private static readonly string ListedYawRange = BuildListedYawRange();

        public SensitivityWindow()
        {
            InitializeComponent();

            var games = new List<GameYaw>(Games);
            GameCombo.ItemsSource = games;
            TargetCombo.ItemsSource = new List<GameYaw>(Games);
            // The default target is index 3, and Math.Min keeps that index valid if the table has
            // fewer entries.
            GameCombo.SelectedIndex = 0;
            TargetCombo.SelectedIndex = Math.Min(3, Games.Length - 1);

            // Shrinks the window to fit the work area less 24 pixels, but MinHeight wins if the
            // screen is smaller.
            Height = Math.Max(MinHeight, Math.Min(Height, SystemParameters.WorkArea.Height - 24));

            // The first calculation waits for Loaded; the IsLoaded guards in the handlers ignore
            // any events raised before then.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) { if (!IsLoaded) return; Recalculate(); DpiBox.Focus(); DpiBox.SelectAll(); }
        private void Input_Changed(object sender, TextChangedEventArgs e) { if (!IsLoaded) return; Recalculate(); }
        private void Game_Changed(object sender, SelectionChangedEventArgs e) { if (!IsLoaded) return; Recalculate(); }
        // Enter recalculates.
        private void Root_KeyDown(object sender, KeyEventArgs e)
        {
            if (!IsLoaded) return;
            if (e.Key != Key.Enter && e.Key != Key.Return) return;
            Recalculate();
        }

        // ---------------------------------------------------------- math

        /// <summary>Counts needed for one full turn.</summary>
        private static double CountsPer360(double sens, double yaw) => 360.0 / (sens * yaw);

        /// <summary>Centimetres of mouse travel for one full turn.</summary>
        private static double Cm360(double dpi, double sens, double yaw)
            => CountsPer360(sens, yaw) / dpi * CmPerInch;

        // --------------------------------------------------------- state

        private string _summary;

        private void Recalculate()
        {
            GameYaw source = SelectedGame(GameCombo);
            GameYaw target = SelectedGame(TargetCombo);

            // The yaw boxes only matter for the custom entry, so they are hidden for listed games.
            SrcYawPanel.Visibility = source != null && source.IsCustom ? Visibility.Visible : Visibility.Collapsed;
            DstYawPanel.Visibility = target != null && target.IsCustom ? Visibility.Visible : Visibility.Collapsed;
            SrcYawText.Text = Describe(source);
            DstYawText.Text = Describe(target);
            ConvertLabel.Text = target != null && !target.IsCustom
                ? "SENSITIVITY TO ENTER IN " + target.Name.ToUpperInvariant()
                : "SENSITIVITY TO ENTER";

            // A blank box gets a neutral prompt; only non-blank invalid text is painted as a
            // warning.
            if (!TryNumber(DpiBox.Text, MinDpi, MaxDpi, out double dpi))
            {
                ClearResult();
                SetMessage(Blank(DpiBox.Text)
                    ? "Enter your mouse DPI to see a result."
                    : $"Mouse DPI should be a plain number between {Num(MinDpi)} and {Num(MaxDpi)} — the DPI (CPI) your mouse is set to, not the in-game sensitivity.",
                    problem: !Blank(DpiBox.Text));
                return;
            }
            if (!TryNumber(SensBox.Text, MinSens, MaxSens, out double sens))
            {
                ClearResult();
                SetMessage(Blank(SensBox.Text)
                    ? "Enter your in-game sensitivity to see a result."
                    : "In-game sensitivity should be a plain number greater than zero (up to " + Num(MaxSens) + ").",
                    problem: !Blank(SensBox.Text));
                return;
            }

            // For a listed game TryYaw returns the table yaw and ignores the box text.
            if (!TryYaw(source, SrcYawBox.Text, out double srcYaw))
            {
                ClearResult();
                SetMessage(Blank(SrcYawBox.Text)
                    ? "Enter the yaw for your game — the degrees it turns per mouse count at sensitivity 1."
                    : $"Yaw should be a plain number greater than zero — the listed games sit between {ListedYawRange}.",
                    problem: !Blank(SrcYawBox.Text));
                return;
            }

            double cm = Cm360(dpi, sens, srcYaw);
            double inches = cm / CmPerInch;
            // eDPI is DPI times sensitivity, e.g. 800 × 2 = 1600.
            EdpiValue.Text = Num(dpi * sens, "0.###");    Paint(EdpiValue, "TextBrightBrush");
            CmValue.Text = Num(cm, "0.0");       Paint(CmValue, "TextBrightBrush");
            InchValue.Text = Num(inches, "0.00"); Paint(InchValue, "TextBrightBrush");
            SetMessage("");

            // A bad target yaw clears only the conversion; the source results stay on screen.
            if (!TryYaw(target, DstYawBox.Text, out double dstYaw))
            {
                ClearConversion();
                ConvertSub.Text = Blank(DstYawBox.Text)
                    ? "Enter the yaw of the game you're converting to."
                    : "Yaw should be a plain number greater than zero.";
                _summary = null;
                return;
            }

            // Keeps degrees per count equal: sens 2 at yaw 0.022 into yaw 0.07 gives 0.044 / 0.07
            // = 0.628571, rounded to 0.6286.
            double newSens = Math.Round(sens * srcYaw / dstYaw, 4);
            // Inputs are all positive, so this is only reached when the ratio is under 0.00005 and
            // rounds to zero.
            if (newSens <= 0)
            {
                ClearConversion();
                ConvertSub.Text = "That works out below 0.0001, which is smaller than the game's setting can express.";
                _summary = null;
                return;
            }

            // Uses the rounded sensitivity, so the shown cm/360 reflects what the game will
            // actually get, and can differ slightly from the source.
            double newCm = Cm360(dpi, newSens, dstYaw);
            ConvertValue.Text = Num(newSens, "0.####");  Paint(ConvertValue, "TextBrightBrush");
            ConvertSub.Text = Num(newCm, "0.0") + " cm/360 · yours now " + Num(cm, "0.0") + " cm/360 · rounded to 4 decimals";

            // Plain-text record for the copy button, with all numbers in invariant format.
            _summary = string.Join(Environment.NewLine, new[]
            {
                "BRUTAL Optimizer — sensitivity",
                "Mouse: " + Num(dpi, "0.###") + " DPI",
                NameOf(source) + ": sens " + Num(sens, "0.####") + " · eDPI " + Num(dpi * sens, "0.###") + " · " + Num(cm, "0.0") + " cm/360 (" + Num(inches, "0.00") + " in) · yaw " + Num(srcYaw, "0.######"),
                NameOf(target) + ": sens " + Num(newSens, "0.####") + " · " + Num(newCm, "0.0") + " cm/360 · yaw " + Num(dstYaw, "0.######"),
                "cm/360 = 360 / (DPI x sens x yaw) x 2.54"
            });
        }

        private void ClearResult()
        {
            EdpiValue.Text = "—"; Paint(EdpiValue, "TextMutedBrush");
            CmValue.Text = "—";   Paint(CmValue, "TextMutedBrush");
            InchValue.Text = "—"; Paint(InchValue, "TextMutedBrush");
            ClearConversion();
            // ClearConversion leaves ConvertSub alone, so the full reset sets it here.
            ConvertSub.Text = "—";
            _summary = null;
        }
        private void ClearConversion() { ConvertValue.Text = "—"; Paint(ConvertValue, "TextMutedBrush"); }
        private void SetMessage(string text, bool problem = false)
        {
            MsgText.Text = text;
            Paint(MsgText, problem ? "WarnTextBrush" : "TextDimBrush");
        }
        /// <summary>
        /// A resource reference rather than a fixed brush, so the colour follows the named resource
        /// if it changes.
        /// </summary>
        private static void Paint(TextBlock block, string brushKey) => block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);

        private static string Describe(GameYaw game)
        {
            // No selection yields an empty description.
            if (game == null) return "";
            if (game.IsCustom) return "Enter the game's yaw below — degrees turned per mouse count at sensitivity 1.";
            string text = Num(game.Yaw, "0.######") + "° per mouse count at sensitivity 1";
            return string.IsNullOrEmpty(game.Note) ? text : text + " · " + game.Note;
        }
        /// <summary>
        /// Falls back to generic labels for a missing selection or the custom entry, whose list
        /// name isn't a game.
        /// </summary>
        private static string NameOf(GameYaw game) => game == null ? "Game" : (game.IsCustom ? "Custom yaw" : game.Name);

        /// <summary>
        /// Null when nothing is selected or the item is not a GameYaw; callers handle null.
        /// </summary>
        private static GameYaw SelectedGame(ComboBox box) => box.SelectedItem as GameYaw;

        /// <summary>
        /// One table row; a yaw of zero or less marks the custom entry, and ToString supplies the
        /// text shown for the item.
        /// </summary>
        private sealed class GameYaw
        {
            public string Name { get; }
            public double Yaw { get; }
            public string Note { get; }
            public bool IsCustom => Yaw <= 0;
            public GameYaw(string name, double yaw, string note = "") { Name = name; Yaw = yaw; Note = note; }
            public override string ToString() => Name;
        }

        // -------------------------------------------------- actions / parsing

        // Yaw min-listed-to-max-listed, e.g. "0.0066 and 0.022".
        private static string BuildListedYawRange()
        {
            // Custom entries are excluded; the current table gives "0.0066 and 0.07".
            double[] lo = Games.Where(g => !g.IsCustom).Select(g => g.Yaw).ToArray();
            // Fallback text for a table with no listed games.
            if (lo.Length == 0) return "0 and 1";
            return Num(lo.Min(), "0.######") + " and " + Num(lo.Max(), "0.######");
        }

        private static bool TryYaw(GameYaw game, string customRaw, out double yaw)
        {
            yaw = 0;
            if (game == null) return false;
            if (!game.IsCustom) { yaw = game.Yaw; return true; }
            // Custom yaw must parse within MinYaw..MaxYaw.
            return TryNumber(customRaw, MinYaw, MaxYaw, out yaw);
        }

        /// <summary>
        /// Output always uses invariant formatting, a dot for decimals, whatever the user's
        /// culture.
        /// </summary>
        private static string Num(double value, string format = "0")
            => value.ToString(format, CultureInfo.InvariantCulture);

        private static bool Blank(string s) => string.IsNullOrWhiteSpace(s);

        /// <summary>
        /// Parses a finite number within [min, max]. Tries the current culture first,
        /// then invariant.
        /// </summary>
        private static bool TryNumber(string raw, double min, double max, out double value)
        {
            value = 0;
            // Null is treated as empty.
            string text = (raw ?? "").Trim();
            if (text.Length == 0) return false;

            // No thousands separators or exponents are allowed, so "1,000" or "1e3" fail unless
            // the culture reads the comma as a decimal point.
            const NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            // With a comma-decimal culture "0,5" parses on the first try and "0.5" on the
            // invariant fallback; in a dot-decimal culture "0,5" fails both.
            if (!double.TryParse(text, styles, CultureInfo.CurrentCulture, out value) &&
                !double.TryParse(text, styles, CultureInfo.InvariantCulture, out value))
            {
                value = 0;
                return false;
            }
            // Rejects infinities and NaN as well as out-of-range values, leaving value at 0 on
            // failure.
            if (!double.IsFinite(value) || value < min || value > max)
            {
                value = 0;
                return false;
            }
            return true;
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            string text = _summary;
            // _summary is null whenever any input is incomplete, so this covers every failed
            // state.
            if (string.IsNullOrEmpty(text)) { StatusText.Text = "Nothing to copy yet — fill in the DPI, sensitivity and both games."; return; }
            // Clipboard.SetText can throw, for example when another process holds the clipboard,
            // so the error is reported instead.
            try { Clipboard.SetText(text); StatusText.Text = "Copied."; }
            catch (Exception ex) { StatusText.Text = "Couldn't copy: " + SecurityHelper.SanitizeError(ex); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { if (!IsLoaded) return; Close(); }
    }
}
