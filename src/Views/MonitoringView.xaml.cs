using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    /// <summary>
    /// The hardware monitor: live temperatures, clocks and load from <see cref="SensorService"/>,
    /// the clock-limit reasons from <see cref="ClockLimitSampler"/>, and the driver latency (DPC/ISR)
    /// check, which only this page hosts.
    /// </summary>
    public partial class MonitoringView : UserControl, IPageCleanup
    {
        private const string Dash = "—";
        // Entries per list in a finished driver latency run.
        private const int LatencyListTake = 5;

        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly ClockLimitText _limits = new();
        private SensorService? _sensors;
        private bool _sensorsBuilding;
        private bool _readInFlight; // SensorService.Read can block on WMI; never two at once
        // One claim each on the shared GPU usage and clock-limit samplers, held while visible.
        private bool _samplersHeld;
        private bool _disposed;
        // Set while a driver latency run is going; the page asks it to stop when it is left.
        private DriverLatencyStopSignal? _latencyStop;

        public MonitoringView()
        {
            InitializeComponent();
            LatencyTitle.Text = DriverLatencyText.Title;
            LatencyDescription.Text = DriverLatencyText.Description;
            LatencyRunButton.Content = DriverLatencyText.RunFirst;
            LatencyStatus.Text = DriverLatencyText.Headline(new DriverLatencyReport());
            LatencyGuideline.Text = DriverLatencyText.GuidelineNote;
            LatencyAttribution.Text = DriverLatencyText.AttributionNote;
            LatencyUpdatesLink.Content = DriverLatencyText.UpdatesPointer;
            _timer.Tick += (_, _) => Tick();
            IsVisibleChanged += OnVisibleChanged;
            Unloaded += (_, _) => StopMonitoring();
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                _disposed = false;
                StartMonitoring();
            }
            else
            {
                StopMonitoring();
            }
        }

        /// <summary>Stops the timer, releases the samplers and disposes the sensors.</summary>
        public void Cleanup()
        {
            _disposed = true;
            StopMonitoring();
            try { _sensors?.Dispose(); } catch { }
            _sensors = null;
        }

        private void StartMonitoring()
        {
            if (!_samplersHeld)
            {
                _samplersHeld = true;
                GpuUsageSampler.Acquire();
                ClockLimitSampler.Acquire();
            }
            BuildSensors();
            _timer.Start();
            Tick();
        }

        private void StopMonitoring()
        {
            _timer.Stop();
            if (_samplersHeld)
            {
                _samplersHeld = false;
                GpuUsageSampler.Release();
                ClockLimitSampler.Release();
            }
            // The next visit starts the clock-limit windows afresh.
            _limits.Reset();
            // A run measures only while the page is shown; the report says it was stopped here.
            _latencyStop?.Request(DriverLatencyGaps.PageClosed);
        }

        // ---------------------------------------------------------------- sensors ---

        /// <summary>
        /// SensorService.Init enumerates performance counters and opens NVML, which can take a
        /// second or two, so it runs off the UI thread once and the service is kept until Cleanup.
        /// </summary>
        private void BuildSensors()
        {
            if (_sensors != null || _sensorsBuilding) return;
            _sensorsBuilding = true;
            Task.Run(() =>
            {
                var sensors = new SensorService();
                try { sensors.Init(); }
                catch { try { sensors.Dispose(); } catch { } throw; }
                return sensors;
            }).ContinueWith(t =>
            {
                _sensorsBuilding = false;
                if (t.IsFaulted) return;
                // The page was cleaned up while the service was built; it is not kept.
                if (_disposed) { try { t.Result.Dispose(); } catch { } return; }
                _sensors = t.Result;
                Tick();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Tick()
        {
            var sensors = _sensors;
            if (sensors == null || _readInFlight || !_samplersHeld) return;
            _readInFlight = true;
            Task.Run(sensors.Read).ContinueWith(t =>
            {
                _readInFlight = false;
                // A reading that lands after the page was hidden is dropped.
                if (t.IsFaulted || _disposed || !_samplersHeld) return;
                Render(t.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Render(SensorReading r)
        {
            CpuLoadText.Text = r.CpuUsage >= 0 ? $"{r.CpuUsage:0} %" : Dash;
            // Without a base clock the counter's percentage is the honest figure, not 0 MHz.
            CpuClockText.Text = r.CpuClockMhz > 0 ? $"{r.CpuClockMhz:N0} MHz"
                : r.CpuPerformancePercent is { } pct ? $"{pct:0.#} % of base clock" : Dash;
            CpuTempText.Text = CpuTempWords(r.CpuTempStatus, r.CpuTempC);

            GpuNameText.Text = string.IsNullOrWhiteSpace(r.GpuName) ? "Graphics" : r.GpuName;
            GpuLoadText.Text = r.GpuUsage >= 0 ? $"{r.GpuUsage:0} %" : Dash;
            GpuClockText.Text = r.GpuCoreClockMhz > 0 ? $"{r.GpuCoreClockMhz:N0} MHz" : Dash;
            GpuMemClockText.Text = r.GpuMemClockMhz > 0 ? $"{r.GpuMemClockMhz:N0} MHz" : Dash;
            GpuTempText.Text = r.GpuTempC is { } gpuTemp ? $"{gpuTemp:0} °C" : Dash;
            GpuPowerText.Text = r.GpuPowerW is { } watts ? $"{watts:0.#} W" : Dash;
            GpuFanText.Text = r.GpuFanPercent is { } fan ? $"{fan} %" : Dash;

            _limits.Update(r.ClockLimits, held: true);
            ShowLine(CpuLimitText, _limits.Cpu);
            ShowLine(GpuLimitText, _limits.Gpu);
        }

        private static string CpuTempWords(CpuTempStatus status, double? tempC) => status switch
        {
            CpuTempStatus.Measured when tempC is { } t => $"{t:0} °C",
            CpuTempStatus.NoSensor => "No sensor reported",
            CpuTempStatus.NotCpuTemperature => "No CPU reading",
            _ => Dash,
        };

        private static void ShowLine(TextBlock target, ClockLimitLine line)
        {
            target.Text = line.Text;
            target.ToolTip = line.Tip;
            target.SetResourceReference(TextBlock.ForegroundProperty, line.Tone switch
            {
                ClockLimitTone.Persistent => "WarnTextBrush",
                ClockLimitTone.Clear => "SuccessBrush",
                ClockLimitTone.Brief => "TextBrush",
                _ => "TextMutedBrush",
            });
        }

        // ---------------------------------------------------------- driver latency ---

        private async void LatencyRun_Click(object sender, RoutedEventArgs e)
        {
            if (_latencyStop != null) return;
            var stop = new DriverLatencyStopSignal();
            _latencyStop = stop;
            LatencyRunButton.IsEnabled = false;
            LatencyRunButton.Content = DriverLatencyText.Starting;
            LatencyCancelButton.Visibility = Visibility.Visible;
            LatencyStatus.Text = DriverLatencyText.Starting;
            LatencyChecked.Text = "";
            LatencyResults.Visibility = Visibility.Collapsed;

            // Progress posts to this thread; a post that arrives after the run ended is ignored.
            var progress = new Progress<DriverLatencyProgress>(p =>
            {
                if (_latencyStop == stop)
                    LatencyStatus.Text = DriverLatencyText.Progress(p.ElapsedSeconds, p.PlannedSeconds, p.Events);
            });

            DriverLatencyReport? report = null;
            try { report = await DriverLatencyMonitor.RunAsync(DriverLatencyCheck.DefaultDuration, stop, progress); }
            catch { }

            _latencyStop = null;
            LatencyCancelButton.Visibility = Visibility.Collapsed;
            LatencyRunButton.IsEnabled = true;
            LatencyRunButton.Content = DriverLatencyText.RunAgain;
            if (report == null)
            {
                LatencyStatus.Text = DriverLatencyText.StartFailureLine(DriverLatencyStartFailure.Unknown, 0);
                return;
            }
            RenderLatency(report);
        }

        private void LatencyCancel_Click(object sender, RoutedEventArgs e)
            => _latencyStop?.Request(DriverLatencyGaps.Cancelled);

        private void LatencyUpdates_Click(object sender, RoutedEventArgs e)
            => MainWindow.Instance?.NavigateTo("NavDrivers");

        private void RenderLatency(DriverLatencyReport report)
        {
            LatencyStatus.Text = DriverLatencyText.Headline(report);
            LatencyChecked.Text = DriverLatencyText.Checked(report);
            var panels = DriverLatencyCheck.Panels(report, LatencyListTake);
            LatencyResults.Visibility = panels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Each header names the list element it fills.
            foreach (var (header, entries) in panels)
            {
                if (FindName(header) is not Panel list) continue;
                list.Children.Clear();
                foreach (var entry in entries)
                    list.Children.Add(LatencyRow(entry, report.ObservedSeconds));
                if (entries.Count == 0)
                    list.Children.Add(Text("None", "DsSmall"));
            }
        }

        private static FrameworkElement LatencyRow(DriverLatencyEntry entry, double observedSeconds)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(Text(DriverLatencyText.Line(entry, observedSeconds), "DsBody"));
            var sub = Text(DriverLatencyText.SubLine(entry), "DsSmall");
            if (DriverLatencyGuideline.AboveGuideline(entry.Kind, entry.Stats.MaxNs))
                sub.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
            row.Children.Add(sub);
            var detail = DriverLatencyText.Detail(entry.Row);
            if (detail.Length > 0) row.ToolTip = detail;
            return row;
        }

        private static TextBlock Text(string text, string style)
        {
            var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            block.SetResourceReference(StyleProperty, style);
            return block;
        }
    }
}
