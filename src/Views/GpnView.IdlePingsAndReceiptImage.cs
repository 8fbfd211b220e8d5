/*
 * Part of GpnView that measures idle relay latency and exports a route receipt as a PNG.
 * RefreshIdlePingsAsync probes every relay that has a host with bounded concurrency, records each
 * reachable relay's median time with a UTC timestamp in the shared _idlePings dictionary, drops
 * entries for relays that failed, and then re-renders the idle relay list on the UI thread.
 * ReceiptSaveImage_Click builds and renders the receipt card first, then asks for a path, and
 * writes the file on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class GpnView : UserControl, IFixedCanvasPage, IPageCleanup
    {
        internal enum EntitlementHero { None, Country, Licence }
        enum RouteState { Idle, Ready, Testing, Engaged, Blocked }
        static readonly TimeSpan IdlePingTtl = TimeSpan.FromMinutes(2);

        async Task RefreshIdlePingsAsync(RelayInfo[] relays)
        {
            // The outer catch swallows any failure, and the finally clears _idleProbeBusy whatever
            // the outcome, so a failed round never leaves the flag set.
            try
            {
                // At most six probes run at once; the using scope spans the await on WhenAll, so
                // the semaphore outlives every task.
                using var gate = new System.Threading.SemaphoreSlim(6);
                var tasks = relays.Select(async r =>
                {
                    var host = (r.Endpoint ?? "").Split(':')[0];
                    if (string.IsNullOrEmpty(host)) return (r.Id, -1d);
                    await gate.WaitAsync();
                    try
                    {
                        var p = await NetMeasure.ProbeAsync(host, 4, 900, 25, 443, ProbeMethod.Auto);
                        // -1 stands for unreachable, and the exception path below returns the same
                        // value.
                        return (r.Id, p.Reachable ? p.MedianMs : -1d);
                    }
                    catch { return (r.Id, -1d); }
                    finally { gate.Release(); }
                });
                var results = await Task.WhenAll(tasks);
                // The dictionary is updated under its own lock, the same object any other code
                // locking _idlePings uses.
                lock (_idlePings)
                    foreach (var (id, ms) in results)
                    {
                        if (ms >= 0) _idlePings[id] = (ms, DateTime.UtcNow);
                        else _idlePings.Remove(id); // never serve a stale number as live
                    }
                // Refresh is marshalled to the UI thread and skipped if the view has unloaded or a
                // result is being shown.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!IsLoaded || _showingResult) return;
                    PopulateRelaysIdle(MainWindow.Gpn?.KnownRelays ?? Array.Empty<RelayInfo>());
                });
            }
            catch { }
            finally { _idleProbeBusy = false; }
        }

        // Two honest tunnel arcs plus the direct line - one scenegraph.
        static readonly DoubleCollection LegDash = Frozen(new DoubleCollection { 1.33, 3.33 });
        static readonly DoubleCollection DirectDash = Frozen(new DoubleCollection { 1, 2.5 });

        static readonly DependencyProperty Fg = TextElement.ForegroundProperty;

        async void ReceiptSaveImage_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            if ((sender as FrameworkElement)?.Tag is not GpnReceipt receipt) return;
            ReceiptPopup.IsOpen = false;
            var now = DateTime.UtcNow;
            BitmapSource bmp;
            try
            {
                // The ledger row is marked active only when this receipt is the same instance as
                // the active receipt.
                var card = ReceiptExporter.BuildCard(receipt,
                    LedgerRow(receipt, ReferenceEquals(receipt, MainWindow.Gpn?.ActiveReceipt), true),
                    Br, (FontFamily)FindResource("MonoFont"), MainWindow.VERSION, now);
                bmp = ReceiptExporter.RenderToBitmap(card, 2);
            }
            catch (Exception ex)
            {
                SetExportStatus("Couldn't build the image: " + ex.Message);
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = "Save Route Receipt",
                Filter = "PNG image (*.png)|*.png",
                FileName = ReceiptExporter.SuggestFileName(receipt)
            };
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (dlg.ShowDialog() != true)
            {
                SetExportStatus("Save cancelled.");
                return;
            }
            var path = dlg.FileName;
            try
            {
                await Task.Run(() => ReceiptExporter.WritePng(bmp, path));
                // The write awaits off the UI thread, so IsLoaded is checked again before
                // reporting status.
                if (!IsLoaded) return;
                SetExportStatus("Saved " + Path.GetFileName(path) + ".");
            }
            catch (Exception ex)
            {
                if (!IsLoaded) return;
                SetExportStatus("Save failed: " + ex.Message);
            }
        }
    }
}
