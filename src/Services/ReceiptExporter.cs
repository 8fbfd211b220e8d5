/*
 * Turns a route receipt into four outputs: a plain-text receipt, a numbered text ledger of many
 * receipts, a WPF card, and a PNG of that card. HasPairedComparison is the single gate that
 * decides whether a direct-versus-relayed comparison may be claimed. The numbers phrase,
 * measurement header, difference line and caveat all consult it, so text and card never disagree
 * about what was proven. BuildText and BuildCard draw on the same measurement lines, caveat and
 * notes. A card from BuildCard goes through RenderToBitmap, and the frozen bitmap it returns is
 * what WritePng accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelneVia.Models;

namespace TelneVia.Services
{
    public static class ReceiptExporter
    {
        /// <summary>
        /// Invariant culture keeps times and millisecond figures identical on every machine,
        /// whatever the user's regional settings.
        /// </summary>
        static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// The card's content width in device-independent units. Border padding of 20 per side and
        /// a 1.4 outline bring the rendered card to 702.8 units wide.
        /// </summary>
        public const double CardWidth = 660;
        /// <summary>
        /// Label column width for measurement rows, so "direct" gets 12 trailing spaces and
        /// "difference" gets 8.
        /// </summary>
        const int LabelPad = 18;
        const string HonestyFooter =
            "Route Receipts record direct holds, blocked tests and reverts with the same dignity as wins — nothing is filtered out.";

        /// <summary>
        /// Requires both legs to be positive; the negated comparisons also reject NaN. Also rejects
        /// a direct-shortest result, which timed only the hop to the nearest relay, and a
        /// connect-first route that was never confirmed. Example: DirectMs 42, RelayedMs 35, any
        /// other WinReason, ConnectFirst false gives true.
        /// </summary>
        public static bool HasPairedComparison(GpnReceipt r)
        {
            if (r == null) return false;
            if (!(r.DirectMs > 0) || !(r.RelayedMs > 0)) return false;
            if (r.WinReason == "direct-shortest") return false;
            if (r.ConnectFirst && !r.ConnectFirstConfirmed) return false;
            return true;
        }

        /// <summary>
        /// Returns null exactly when a comparison exists or the receipt is null. Otherwise the
        /// checks run in the same order as HasPairedComparison's rules, so the sentence names the
        /// reason it failed. The "blocked" sentence is reached only when a leg is missing, because
        /// a blocked receipt with both legs positive counts as paired.
        /// </summary>
        public static string PairingCaveat(GpnReceipt r)
        {
            if (r == null || HasPairedComparison(r)) return null;
            if (r.WinReason == "direct-shortest")
                return "No direct-vs-relayed comparison is shown: only the trip to the nearest relay was timed, " +
                       "so nothing was ever measured through a tunnel.";
            if (r.WinReason == "blocked")
                return "No relayed measurement exists: a local kill switch blocked the test before anything could be timed.";
            if (r.ConnectFirst && !r.ConnectFirstConfirmed)
                return "No direct-vs-relayed comparison is shown: this route was engaged before the match, so the direct " +
                       "number belongs to your last-known server, not the live match server.";
            // Both legs are zero or negative. Reaching the final line instead means exactly one
            // side was timed.
            if (r.DirectMs <= 0 && r.RelayedMs <= 0)
                return "No comparison was measurable for this session.";
            return "No direct-vs-relayed comparison is shown: only one side of it was ever measured.";
        }

        static string MethodLabel(GpnReceipt r)
        {
            if (!string.IsNullOrWhiteSpace(r.Method)) return r.Method.Trim();
            return "ICMP";
        }

        /// <summary>
        /// A Local time is converted. Utc and Unspecified values are only relabelled as UTC with
        /// the clock value untouched, so an Unspecified time is taken to be UTC already.
        /// </summary>
        static DateTime Utc(DateTime t)
        {
            return t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }

        static string Stamp(DateTime t)
        {
            return Utc(t).ToString("yyyy-MM-dd HH:mm 'UTC'", CI);
        }

        static string Fmt(double ms)
        {
            // Rounds to whole milliseconds, so 41.6 becomes "42 ms". This is why the ±0.5
            // thresholds below treat smaller gaps as no difference.
            return ms.ToString("F0", CI) + " ms";
        }

        static string GameLabel(GpnReceipt r)
        {
            if (!string.IsNullOrWhiteSpace(r.Game)) return r.Game.Trim();
            return "session";
        }

        /// <summary>
        /// Blocked is tested before IsOutcome, so a blocked outcome still says the test was blocked
        /// rather than only that no relay engaged.
        /// </summary>
        static string RouteLabel(GpnReceipt r)
        {
            if (r.WinReason == "blocked")
                return "direct — the test was blocked locally";
            if (r.IsOutcome)
                return "direct — no relay engaged";
            if (!string.IsNullOrWhiteSpace(r.RelayCity))
                return "via " + r.RelayCity;
            return "via relay";
        }

        static string RelayedLegLabel(GpnReceipt r)
        {
            if (r.WinReason == "direct-shortest")
                return "nearest relay hop";
            if (r.IsOutcome)
                return "best relay tested";
            return "relayed";
        }

        /// <summary>
        /// Maps EndReason codes to sentences. An empty code means the route is still active, and an
        /// unrecognised code is shown verbatim. Outcome receipts skip the mapping entirely.
        /// </summary>
        internal static string EndStateSentence(GpnReceipt r)
        {
            if (r.IsOutcome)
                return "no relay was engaged";
            var reason = r.EndReason == "" ? "still routed" :
                         r.EndReason == "stopped" ? "you stopped it" :
                         r.EndReason == "auto-reverted" ? "auto-reverted — it stopped helping" :
                         r.EndReason == "reverted-at-break" ? "reverted at the match break" :
                         r.EndReason == "match-ended" ? "ended with the match (the server rotated)" :
                         r.EndReason == "app-exit" ? "ended when the app closed" :
                         r.EndReason == "re-routed" ? "re-homed to a better relay at the break" :
                         r.EndReason;
            return reason;
        }

        /// <summary>
        /// HeldMinutes 0.4 gives "held &lt;1m"; 12.6 on an active receipt gives "held 13m so far".
        /// Outcomes return an empty string, which callers test so they can drop the " · "
        /// separator.
        /// </summary>
        internal static string HeldPhrase(GpnReceipt r)
        {
            if (r.IsOutcome) return "";
            var m = r.HeldMinutes;
            var span = m >= 1 ? $"{m:F0}m" : "<1m";
            return r.Active ? "held " + span + " so far" : "held " + span;
        }

        /// <summary>
        /// Marks relayed results that were neither a win nor an outcome. The leading spaces set it
        /// apart from the numbers it follows.
        /// </summary>
        static string NotProvenSuffix(GpnReceipt r)
        {
            if (!r.IsWin && !r.IsOutcome) return "   — not a proven win";
            return "";
        }

        /// <summary>
        /// One-line summary used by the ledger. The paired case comes first; each partial case
        /// after it carries its own qualifier. Example: DirectMs 48.2, RelayedMs 31.7, blank
        /// Method, IsWin true gives "48 ms direct → 32 ms relayed (ICMP, both legs)".
        /// </summary>
        public static string NumbersPhrase(GpnReceipt r)
        {
            var m = MethodLabel(r);
            if (HasPairedComparison(r))
            {
                return r.IsOutcome
                    ? $"{Fmt(r.DirectMs)} direct vs {Fmt(r.RelayedMs)} best relay tested ({m}, both legs)"
                    : $"{Fmt(r.DirectMs)} direct → {Fmt(r.RelayedMs)} relayed ({m}, both legs)" + NotProvenSuffix(r);
            }
            // Both numbers exist here, but the relayed one covers only the client-to-relay hop, so
            // it is labelled as such and no arrow or verdict is implied.
            if (r.WinReason == "direct-shortest" && r.DirectMs > 0 && r.RelayedMs > 0)
                return $"{Fmt(r.DirectMs)} direct · {Fmt(r.RelayedMs)} to the nearest relay, client leg only ({m})";
            // The relayed figure is listed first, and the direct figure is flagged as coming from
            // a server other than the live match server.
            if (r.ConnectFirst && !r.ConnectFirstConfirmed && r.DirectMs > 0 && r.RelayedMs > 0)
                return $"{Fmt(r.RelayedMs)} relayed vs {Fmt(r.DirectMs)} direct ({m}) — measured against your last-known server, " +
                       $"not the live match server";
            if (r.DirectMs > 0)
                return Fmt(r.DirectMs) + " direct (" + m + ") — no relayed measurement";
            if (r.RelayedMs > 0)
                return Fmt(r.RelayedMs) + " relayed (" + m + ") — direct was never measured";
            return "no comparison measured";
        }

        /// <summary>
        /// The "both legs" claim appears only when the comparison gate passes.
        /// </summary>
        public static string MeasurementHeader(GpnReceipt r)
        {
            return HasPairedComparison(r)
                ? "Measured — " + MethodLabel(r) + " on both legs (the relayed path is probed exactly like the direct path)"
                : "Measured — " + MethodLabel(r);
        }

        /// <summary>
        /// Each leg appears only when its average is positive, and the difference row only when
        /// paired. With DeltaMs 6.3 the verdict reads "relayed 6 ms faster". A DeltaMs of 0.4
        /// prints as no measurable difference, since Fmt would round it away anyway.
        /// </summary>
        public static IReadOnlyList<string> MeasurementLines(GpnReceipt r)
        {
            var lines = new List<string>();
            if (r.DirectMs > 0)
                lines.Add(Leg("direct", r.DirectMs, r.DirectP95, r.DirectJitter, r.DirectLoss));
            if (r.RelayedMs > 0)
                lines.Add(Leg(RelayedLegLabel(r), r.RelayedMs, r.RelayedP95, r.RelayedJitter, r.RelayedLoss));
            if (HasPairedComparison(r))
            {
                double d = r.DeltaMs;
                string verdict = d > 0.5 ? $"relayed {Fmt(d)} faster  (−{r.DeltaPct}%)"
                               : d < -0.5 ? $"relayed {Fmt(-d)} slower  (+{-r.DeltaPct}%)"
                               : "no measurable difference";
                lines.Add("difference".PadRight(LabelPad) + verdict + NotProvenSuffix(r));
            }
            // Guarantees at least one line, so the block under the header is never empty in text
            // or on the card.
            if (lines.Count == 0) lines.Add("nothing was measurable for this session");
            return lines;
        }

        /// <summary>
        /// Pads the label to 18 characters and right-aligns the value in 6, so "9 ms" and "123 ms"
        /// end in the same column. p95 is shown only when positive. Jitter and loss are shown at
        /// zero and omitted only when negative.
        /// </summary>
        static string Leg(string label, double ms, double p95, double jitter, double loss)
        {
            var b = new StringBuilder();
            b.Append(label.PadRight(LabelPad)).Append(Fmt(ms).PadLeft(6));
            if (p95 > 0) b.Append("   p95 ").Append(Fmt(p95));
            if (jitter >= 0) b.Append("   jitter ").Append(Fmt(jitter));
            if (loss >= 0) b.Append("   loss ").Append(loss.ToString("F0", CI)).Append('%');
            return b.ToString();
        }

        /// <summary>
        /// Each note is independent and is added only when its own condition holds. An empty list
        /// makes both the text and the card omit the notes section.
        /// </summary>
        public static IReadOnlyList<string> NoteLines(GpnReceipt r)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(r.LossClassNote)) lines.Add(r.LossClassNote);
            if (r.ReChecks > 0)
                lines.Add($"re-checked {r.ReChecks}× by the health monitor while it was engaged");
            if (r.LosingChecks > 0)
                lines.Add($"{r.LosingChecks} quality check(s) measured below the hold margin while the session lock kept the route (no mid-match switches)");
            // Skipped for wins, where this count of close direct checks is not reported.
            if (r.BehindChecks > 0 && !r.IsWin)
                lines.Add($"{r.BehindChecks} live check(s) measured your direct path ahead of this relay, inside the margin — the route was kept rather than flapping");
            // Shown only when the latest check has both legs and at least one differs from the
            // headline numbers by more than 0.5 ms. A check that matches the summary is not
            // repeated.
            if (r.LastCheckDirectMs > 0 && r.LastCheckRelayedMs > 0 &&
                (Math.Abs(r.LastCheckDirectMs - r.DirectMs) > 0.5 || Math.Abs(r.LastCheckRelayedMs - r.RelayedMs) > 0.5))
                lines.Add($"latest live check: {Fmt(r.LastCheckRelayedMs)} relayed vs {Fmt(r.LastCheckDirectMs)} direct");
            if (r.UsedRedundancy) lines.Add("redundancy: " + r.RedundancyHeadline);
            if (r.ScopeNote.Length > 0) lines.Add(r.ScopeNote);
            return lines;
        }

        /// <summary>
        /// Builds the clipboard receipt. Field labels are padded to 11 characters, and measurement
        /// and note lines are indented two spaces. Blank separator lines are written only before
        /// sections that are present.
        /// </summary>
        public static string BuildText(GpnReceipt r, string appVersion, DateTime nowUtc)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            var b = new StringBuilder();
            b.AppendLine("BRUTAL Optimizer — Route Receipt");
            b.AppendLine();
            b.AppendLine("Game".PadRight(11) + GameLabel(r));
            b.AppendLine("Route".PadRight(11) + RouteLabel(r));
            var held = HeldPhrase(r);
            b.AppendLine("Recorded".PadRight(11) + Stamp(r.WhenUtc) +
                         (held.Length > 0 ? " · " + held : "") + " · " + EndStateSentence(r));
            b.AppendLine("Verdict".PadRight(11) + r.Headline);
            b.AppendLine();
            b.AppendLine(MeasurementHeader(r));
            foreach (var line in MeasurementLines(r))
                b.AppendLine("  " + line);
            var caveat = PairingCaveat(r);
            if (caveat != null)
            {
                b.AppendLine();
                b.AppendLine(caveat);
            }
            var notes = NoteLines(r);
            if (notes.Count > 0)
            {
                b.AppendLine();
                b.AppendLine("Notes");
                foreach (var n in notes)
                    b.AppendLine("  " + n);
            }
            b.AppendLine();
            b.AppendLine($"BRUTAL Optimizer v{appVersion} · exported {Stamp(nowUtc)}");
            b.AppendLine(HonestyFooter);
            return b.ToString();
        }

        /// <summary>
        /// The active receipt, when given, is listed first, ahead of the stored ones. Either input
        /// may be null, and an empty ledger still gets its header and footer.
        /// </summary>
        public static string BuildLedgerText(IReadOnlyList<GpnReceipt> receipts, GpnReceipt active,
                                             string appVersion, DateTime nowUtc)
        {
            var all = new List<GpnReceipt>();
            if (active != null) all.Add(active);
            if (receipts != null) all.AddRange(receipts);
            var b = new StringBuilder();
            b.AppendLine($"BRUTAL Optimizer — Route Receipts ({all.Count} {(all.Count == 1 ? "entry" : "entries")})");
            b.AppendLine($"BRUTAL Optimizer v{appVersion} · exported {Stamp(nowUtc)}");
            b.AppendLine(HonestyFooter);
            b.AppendLine();
            int n = 1;
            foreach (var r in all)
            {
                var held = HeldPhrase(r);
                // The {n,2} alignment right-aligns entry numbers so " 9." and "10." line up.
                b.AppendLine($"{n,2}. {Stamp(r.WhenUtc)} · {GameLabel(r)} · {RouteLabel(r)}" +
                             (held.Length > 0 ? " · " + held : "") + " · " + EndStateSentence(r));
                b.AppendLine("    " + r.Headline);
                b.AppendLine("    " + NumbersPhrase(r));
                b.AppendLine();
                n++;
            }
            return b.ToString();
        }

        /// <summary>
        /// Builds the image card as a WPF tree. The caller's row visual is inserted directly, so it
        /// must not already belong to another parent. Its margin, and its border thickness if it is
        /// a Border, are changed in place.
        /// </summary>
        public static FrameworkElement BuildCard(GpnReceipt r, FrameworkElement rowVisual,
                                                 Func<string, Brush> brush, FontFamily mono,
                                                 string appVersion, DateTime nowUtc)
        {
            // Any exception or null from the caller's lookup falls back to gray, so a missing
            // theme resource cannot abort the export.
            Brush Themed(string key)
            {
                try
                {
                    var b = brush != null ? brush(key) : null;
                    return b ?? Brushes.Gray;
                }
                catch
                {
                    return Brushes.Gray;
                }
            }
            if (r == null) throw new ArgumentNullException(nameof(r));
            if (rowVisual == null) throw new ArgumentNullException(nameof(rowVisual));

            var stack = new StackPanel { Width = CardWidth };

            // The star column takes the spare width, which pushes the tag in the auto column to
            // the right edge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var brand = new StackPanel { Orientation = Orientation.Horizontal };
            brand.Children.Add(new TextBlock
            {
                Text = "BRUTAL OPTIMIZER", FontSize = 11.5, FontWeight = FontWeights.Bold,
                Foreground = Themed("TextBrightBrush")
            });
            brand.Children.Add(new TextBlock
            {
                Text = "  ·  SMART ROUTE", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Themed("CyanBrush")
            });
            Grid.SetColumn(brand, 0);
            grid.Children.Add(brand);
            var tag = new TextBlock
            {
                Text = "ROUTE RECEIPT", FontSize = 10, FontFamily = mono,
                Foreground = Themed("TextMutedBrush"), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tag, 1);
            grid.Children.Add(tag);
            stack.Children.Add(grid);

            stack.Children.Add(Rule(Themed("BorderStrongBrush"), 12, 10));

            // The ledger's own row, its border edge removed.
            if (rowVisual is Border rowBorder)
                rowBorder.BorderThickness = new Thickness(0);
            // Zero margin lets the row sit flush between the two rules.
            rowVisual.Margin = new Thickness(0);
            stack.Children.Add(rowVisual);

            stack.Children.Add(Rule(Themed("BorderBrush"), 10, 10));

            // The measurement block — the same lines the clipboard text carries.
            stack.Children.Add(new TextBlock
            {
                Text = MeasurementHeader(r), FontSize = 10, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Foreground = Themed("TextMutedBrush")
            });
            // One TextBlock per line in the monospace font keeps the padded columns aligned the
            // same way as in the text receipt.
            foreach (var line in MeasurementLines(r))
                stack.Children.Add(new TextBlock
                {
                    Text = line, FontSize = 11, FontFamily = mono, Foreground = Themed("TextDimBrush"),
                    Margin = new Thickness(0, 3, 0, 0)
                });

            var caveat = PairingCaveat(r);
            // The caveat gets a larger top gap than the notes, which sets it apart from them.
            if (caveat != null)
                stack.Children.Add(Note(caveat, Themed("TextMutedBrush"), 7));
            foreach (var n in NoteLines(r))
                stack.Children.Add(Note(n, Themed("TextMutedBrush"), 5));

            stack.Children.Add(Rule(Themed("BorderBrush"), 12, 8));
            stack.Children.Add(new TextBlock
            {
                Text = "BRUTAL Optimizer v" + appVersion + " · exported " + Stamp(nowUtc), FontSize = 10,
                FontFamily = mono, Foreground = Themed("TextMutedBrush")
            });
            stack.Children.Add(new TextBlock
            {
                Text = HonestyFooter, FontSize = 10, TextWrapping = TextWrapping.Wrap,
                Foreground = Themed("TextMutedBrush"), Margin = new Thickness(0, 4, 0, 0)
            });

            return new Border
            {
                Background = Themed("CardBrush"), BorderBrush = Themed("BorderStrongBrush"),
                BorderThickness = new Thickness(1.4), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20), Child = stack
            };
        }

        /// <summary>
        /// A 1-unit-high filled Border used as a horizontal divider.
        /// </summary>
        static Border Rule(Brush b, double top, double bottom)
        {
            return new Border { Height = 1, Background = b, Margin = new Thickness(0, top, 0, bottom) };
        }

        static TextBlock Note(string text, Brush fg, double top)
        {
            return new TextBlock
            {
                Text = text, FontSize = 10, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap,
                Foreground = fg, Margin = new Thickness(0, top, 0, 0)
            };
        }

        /// <summary>
        /// The card is not hosted in a window, so layout is forced by hand. Measuring with
        /// unbounded space yields its natural size, which is then arranged at the origin. Rendering
        /// at 96×scale DPI keeps the logical size while multiplying the pixels: 702.8 units at
        /// scale 2 gives 1406 pixels. Scales below 1 are clamped.
        /// </summary>
        public static BitmapSource RenderToBitmap(FrameworkElement card, double scale = 2.0)
        {
            if (card == null) throw new ArgumentNullException(nameof(card));
            if (scale < 1) scale = 1;
            // Zero margin keeps the card's edge at the bitmap's origin.
            card.Margin = new Thickness(0);
            card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            card.Arrange(new Rect(card.DesiredSize));
            card.UpdateLayout();
            int w = Math.Max(1, (int)Math.Ceiling(card.ActualWidth * scale));
            int h = Math.Max(1, (int)Math.Ceiling(card.ActualHeight * scale));
            var rtb = new RenderTargetBitmap(w, h, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            rtb.Render(card);
            // Freezing makes the bitmap read-only, which lets WritePng run on another thread.
            rtb.Freeze();
            return rtb;
        }

        public static void WritePng(BitmapSource frozen, string path)
        {
            if (frozen == null) throw new ArgumentNullException(nameof(frozen));
            // Rejects unfrozen bitmaps up front rather than touching one off its owning thread.
            if (!frozen.IsFrozen) throw new InvalidOperationException("Receipt bitmap must be frozen before it crosses threads.");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frozen));
            // FileMode.Create overwrites an existing file. FileShare.None keeps other opens out
            // until the stream is disposed at the end of the method.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            encoder.Save(fs);
        }

        /// <summary>
        /// Keeps only letters and digits of the game name, capped at 24 characters. "Game 7: Alpha"
        /// gives "route-receipt-Game7Alpha-" plus a yyyyMMdd-HHmm UTC stamp and ".png". An empty or
        /// null game drops that segment, and a null receipt stamps the current time.
        /// </summary>
        public static string SuggestFileName(GpnReceipt r)
        {
            var game = new string((r?.Game ?? "").Where(char.IsLetterOrDigit).ToArray());
            if (game.Length > 24) game = game.Substring(0, 24);
            var stamp = Utc(r?.WhenUtc ?? DateTime.UtcNow).ToString("yyyyMMdd-HHmm", CI);
            return game.Length > 0 ? $"route-receipt-{game}-{stamp}.png" : "route-receipt-" + stamp + ".png";
        }

        /// <summary>
        /// The field is readonly, but the array's elements can still be written by any caller.
        /// </summary>
        public static readonly double[] LedgerColumnWidths = { 68, 0, 212, 72 };
    }
}
