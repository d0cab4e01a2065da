/*
 * Runs a WPF control panel that launches, watches, restarts and stops a configured set of external
 * programs, with a tray icon that keeps it alive after the window is closed. The constructor binds
 * SupervisorConfig from JSON, builds one ProcessViewModel row per program, and starts a
 * DispatcherTimer whose ticks sample each running process's memory and CPU. When a tick can no
 * longer reach a process, it hands the row to HandleCrash. HandleCrash resets the row, trips a
 * per-minute crash limit, or schedules a relaunch through LaunchProcess. Rows live in the shared
 * _processes collection, are changed on the UI thread and are matched by Name.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MuSupervisor.Models;
using Microsoft.Extensions.Configuration;

namespace MuSupervisor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound to the process list; buttons find their row here by the name string in their Tag, and
    /// FirstOrDefault means a duplicate name only ever reaches the first row.
    /// </summary>
    private readonly ObservableCollection<ProcessViewModel> _processes = new();
    private readonly System.Windows.Threading.DispatcherTimer _monitorTimer;
    private SupervisorConfig _config;
    /// <summary>
    /// Log history, capped at MaxLogLines by Log, which drops the oldest line first.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _logLines = new();
    private const int MaxLogLines = 200;

    // Colors
    private static readonly SolidColorBrush GreenBrush = new(Color.FromRgb(34, 197, 94));
    private static readonly SolidColorBrush RedBrush = new(Color.FromRgb(239, 68, 68));
    private static readonly SolidColorBrush YellowBrush = new(Color.FromRgb(245, 158, 11));
    private static readonly SolidColorBrush GrayBrush = new(Color.FromRgb(71, 85, 105));

    // Windows API
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    /// <summary>
    /// Standard Win32 nCmdShow values passed to ShowWindow.
    /// </summary>
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    public MainWindow()
    {
        InitializeComponent();

        // Load config
        var configPath = ConfigWindow.GetConfigPath();
        // Falls back to the application folder and the default file name if the configured path
        // has no directory or file part.
        var configDir = Path.GetDirectoryName(configPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        var configFile = Path.GetFileName(configPath) ?? "appsettings.json";

        // optional: false makes Build throw if the file is missing, so the window cannot open
        // without a config file.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(configDir)
            .AddJsonFile(configFile, optional: false, reloadOnChange: true)
            .Build();

        // A missing section binds to null, so the defaults in SupervisorConfig apply.
        _config = configuration.GetSection("SupervisorConfig").Get<SupervisorConfig>() ?? new SupervisorConfig();

        // Initialize processes
        foreach (var pConfig in _config.Processes.OrderBy(p => p.StartOrder))
        {
            // OrderBy is stable, so rows with equal StartOrder keep their order from the file.
            _processes.Add(new ProcessViewModel
            {
                Name = pConfig.Name,
                Config = pConfig,
                StatusText = "Idle  ",
                StatusColor = GrayBrush,
                CpuText = "—",
                RamText = "—"
            });
        }

        ProcessList.ItemsSource = _processes;
        ProcessCountText.Text = _processes.Count.ToString();

        // Monitor timer
        _monitorTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(_config.MonitorIntervalMs)
        };
        // DispatcherTimer raises Tick on the UI thread, so MonitorTick can update rows and text
        // blocks directly.
        _monitorTimer.Tick += MonitorTick;
        _monitorTimer.Start();

        Log("MuSupervisor started ");
        UpdateTotals();

        SetupTrayIcon();
    }

    private System.Windows.Forms.NotifyIcon? _notifyIcon;

    private void SetupTrayIcon()
    {
        _notifyIcon = new System.Windows.Forms.NotifyIcon()
        {
            Text = "MuSupervisor",
            Visible = true
        };

        // Extract actual application icon (icon embedded in EXE)
        var exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        _notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);

        // The tray icon is the only way back once the window is hidden by the close button or
        // OnClosing.
        _notifyIcon.DoubleClick += (s, e) => ShowWindow();

        var contextMenu = new System.Windows.Forms.ContextMenuStrip();
        
        var openItem = new System.Windows.Forms.ToolStripMenuItem("Open Panel  ");
        openItem.Click += (s, e) => ShowWindow();
        
        var exitItem = new System.Windows.Forms.ToolStripMenuItem("Exit Supervisor   ");
        exitItem.Click += (s, e) => ExitApp();
        
        contextMenu.Items.Add(openItem);
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        contextMenu.Items.Add(exitItem);

        _notifyIcon.ContextMenuStrip = contextMenu;
    }

    private void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// This is the only path that ends the application, because closing the window only hides it.
    /// </summary>
    private void ExitApp()
    {
        if (_notifyIcon != null)
        {
            // Hiding the icon before disposing removes it from the tray right away.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
        _monitorTimer.Stop();
        System.Windows.Application.Current.Shutdown();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnMaximize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    
    // Close button minimizes to tray
    private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Hide();

    /// <summary>
    /// async void lets the 500 ms pauses between launches run without blocking the UI thread; rows
    /// that are already running are skipped.
    /// </summary>
    private async void StartAll_Click(object sender, RoutedEventArgs e)
    {
        Log("Starting all processes...      ");
        foreach (var proc in _processes.OrderBy(p => p.Config?.StartOrder ?? 0))
        {
            if (!proc.IsRunning)
            {
                LaunchProcess(proc);
                await Task.Delay(500);
            }
        }
    }

    private void StopAll_Click(object sender, RoutedEventArgs e)
    {
        Log("Stopping all processes...    ");
        foreach (var proc in _processes)
        {
            if (proc.IsRunning)
            {
                StopProcess(proc, manual: true);
            }
        }
    }

    /// <summary>
    /// Stops with manual: false so rows show a yellow "Stopping.." state. After one second it
    /// relaunches every row in StartOrder, including rows that were not running before.
    /// </summary>
    private async void RestartAll_Click(object sender, RoutedEventArgs e)
    {
        Log("Restarting all processes...      ");
        foreach (var proc in _processes)
        {
            if (proc.IsRunning)
            {
                StopProcess(proc, manual: false);
            }
        }
        await Task.Delay(1000);
        foreach (var proc in _processes.OrderBy(p => p.Config?.StartOrder ?? 0))
        {
            LaunchProcess(proc);
            await Task.Delay(500);
        }
    }

    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var proc in _processes)
        {
            SetProcessVisibility(proc, true);
        }
    }

    private void HideAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var proc in _processes)
        {
            SetProcessVisibility(proc, false);
        }
    }

    private void OpenConfig_Click(object sender, RoutedEventArgs e)
    {
        // The callback reconciles rows by Name. Removed names are stopped and dropped. Existing
        // rows get the new Config, which LaunchProcess reads only on the next launch, so a running
        // process keeps its old settings until it is restarted. New names are appended after the
        // existing rows.
        var w = new ConfigWindow(_config, newConfig => {
            _config = newConfig;
            // The new interval takes effect on the running timer without restarting it.
            _monitorTimer.Interval = TimeSpan.FromMilliseconds(_config.MonitorIntervalMs);
            
            // Reconcile processes: remove processes that are no longer in config
            foreach (var proc in _processes.ToList())
            {
                // Iterates a ToList copy, because removing from the ObservableCollection while
                // enumerating it would throw.
                if (!newConfig.Processes.Any(p => p.Name == proc.Name))
                {
                    if (proc.IsRunning)
                    {
                        StopProcess(proc, manual: true);
                    }
                    _processes.Remove(proc);
                }
            }

            // Add or update existing processes
            foreach (var pConf in newConfig.Processes.OrderBy(p => p.StartOrder))
            {
                var existing = _processes.FirstOrDefault(p => p.Name == pConf.Name);
                if (existing != null)
                {
                    existing.Config = pConf;
                }
                else
                {
                    _processes.Add(new ProcessViewModel
                    {
                        Name = pConf.Name,
                        Config = pConf,
                        StatusText = "Idle  ",
                        StatusColor = GrayBrush,
                        CpuText = "—",
                        RamText = "—"
                    });
                }
            }

            ProcessCountText.Text = _processes.Count.ToString();
            Log("Settings reloaded.         ");
        }) { Owner = this };
        w.ShowDialog();
    }

    private void StartProcess_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string name)
        {
            var proc = _processes.FirstOrDefault(p => p.Name == name);
            if (proc != null) LaunchProcess(proc);
        }
    }

    private void StopProcess_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string name)
        {
            var proc = _processes.FirstOrDefault(p => p.Name == name);
            if (proc != null) StopProcess(proc, manual: true);
        }
    }

    private void ToggleVisibility_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string name)
        {
            var proc = _processes.FirstOrDefault(p => p.Name == name);
            if (proc != null)
            {
                SetProcessVisibility(proc, !proc.IsWindowVisible);
            }
        }
    }

    /// <summary>
    /// The flag and icon change even when nothing is running, so a hidden setting is applied by
    /// LaunchProcess on the next start.
    /// </summary>
    private void SetProcessVisibility(ProcessViewModel proc, bool visible)
    {
        proc.IsWindowVisible = visible;
        proc.VisibilityIcon = visible ? "👁" : "🙈";

        if (proc.ProcessRef != null && !proc.ProcessRef.HasExited)
        {
            try
            {
                var hWnd = proc.ProcessRef.MainWindowHandle;
                // MainWindowHandle stays zero until the child has created a main window, and then
                // nothing is shown or hidden. The empty catch absorbs the exception thrown if the
                // process exits between the HasExited check and this read.
                if (hWnd != IntPtr.Zero)
                {
                    ShowWindow(hWnd, visible ? SW_SHOW : SW_HIDE);
                }
            }
            catch { }
        }
    }

    private void LaunchProcess(ProcessViewModel vm)
    {
        // Rows without a Config cannot be launched and are silently ignored.
        if (vm.Config == null) return;

        try
        {
            if (!File.Exists(vm.Config.ExecutablePath))
            {
                Log("✗ Executable not found:      " + vm.Config.ExecutablePath);
                vm.StatusText = "Exe not found     ";
                vm.StatusColor = RedBrush;
                return;
            }

            // With a missing or empty WorkingDirectory, the executable's own folder is used.
            var workingDir = string.IsNullOrEmpty(vm.Config.WorkingDirectory) ? Path.GetDirectoryName(vm.Config.ExecutablePath) ?? Environment.CurrentDirectory : vm.Config.WorkingDirectory;
            var psi = new ProcessStartInfo
            {
                FileName = vm.Config.ExecutablePath,
                WorkingDirectory = workingDir,
                Arguments = vm.Config.Arguments ?? "",
                UseShellExecute = true,
                CreateNoWindow = false
            };

            var p = Process.Start(psi);
            // With UseShellExecute, Process.Start can return null when no new process was started;
            // the row is then left as it was.
            if (p == null)
            {
                Log("✗ Failed to start  " + vm.Name);
                return;
            }

            vm.ProcessRef = p;
            vm.Pid = p.Id;
            vm.IsRunning = true;
            // Clearing ManualStop makes a later disappearance count as a crash, so auto-restart
            // can apply. RecentCrashes is kept, so crashes from before this launch still count
            // toward the per-minute limit.
            vm.ManualStop = false;
            vm.CircuitOpen = false;
            vm.StartTime = DateTime.Now;
            vm.LastCpuTime = TimeSpan.Zero;
            // MinValue marks "no CPU baseline yet", so the first tick after launch only records a
            // sample and shows no percentage.
            vm.LastCpuCheck = DateTime.MinValue;

            vm.StatusText = $"Running · PID {p.Id}";
            vm.StatusColor = GreenBrush;
            vm.StartVisible = Visibility.Collapsed;
            vm.StopVisible = Visibility.Visible;

            Log($"▶ {vm.Name} started (PID  {p.Id})");
            UpdateTotals();

            // Hide initially if set
            if (!vm.IsWindowVisible)
            {
                // The 500 ms wait gives the child time to create its window. Dispatcher.Invoke
                // brings the call back to the UI thread because SetProcessVisibility changes row
                // state.
                _ = Task.Run(async () => { await Task.Delay(500); System.Windows.Application.Current.Dispatcher.Invoke(() => SetProcessVisibility(vm, false)); });
            }
        }
        catch (Exception ex)
        {
            Log("✗ Error starting  " + vm.Name + ": " + ex.Message);
        }
    }

    private void StopProcess(ProcessViewModel vm, bool manual)
    {
        // Set before killing so HandleCrash and a pending auto-restart see the stop as manual;
        // RestartAll passes false here.
        vm.ManualStop = manual;

        try
        {
            if (vm.ProcessRef != null && !vm.ProcessRef.HasExited)
            {
                vm.ProcessRef.Kill(entireProcessTree: true);
                // Waits at most 5 s for the tree to exit, then continues either way.
                vm.ProcessRef.WaitForExit(5000);
            }
            vm.ProcessRef?.Dispose();
        }
        catch { }

        if (vm.Pid != null)
        {
            try
            {
                // A second kill through the stored PID reaches the process even when ProcessRef is
                // null. If no such process exists, GetProcessById throws and the catch ignores it.
                var p = Process.GetProcessById(vm.Pid.Value);
                p.Kill(true);
                p.Dispose();
            }
            catch { }
        }

        vm.ProcessRef = null;
        vm.Pid = null;
        vm.IsRunning = false;
        vm.CpuText = "—";
        vm.RamText = "—";
        // The manual path ends idle and grey; the RestartAll path shows yellow "Stopping.." until
        // LaunchProcess overwrites it.
        vm.StatusText = manual ? "Idle  " : "Stopping..";
        vm.StatusColor = manual ? GrayBrush : YellowBrush;
        vm.StartVisible = Visibility.Visible;
        vm.StopVisible = Visibility.Collapsed;

        if (manual)
        {
            Log("■ " + vm.Name + " stopped manually  ");
        }

        UpdateTotals();
    }

    private void MonitorTick(object? sender, EventArgs e)
    {
        foreach (var proc in _processes)
        {
            // Stopped rows are skipped, so a manual stop never reaches HandleCrash from here.
            if (proc.IsRunning && proc.Pid != null)
            {
                try
                {
                    // GetProcessById throws once the PID no longer exists. That exception, or any
                    // other exception in this block, sends the row to HandleCrash.
                    using var p = Process.GetProcessById(proc.Pid.Value);
                    
                    // RAM
                    double ramMb = Math.Round(p.WorkingSet64 / 1048576.0, 1);
                    // Working set in bytes divided by 1,048,576 gives MB; for example, 157,286,400
                    // bytes shows as 150.0 MB.
                    proc.RamText = $"{ramMb:F1} MB";

                    // CPU percentage
                    var t2 = DateTime.UtcNow;
                    var cpu2 = p.TotalProcessorTime;
                    if (proc.LastCpuCheck != DateTime.MinValue)
                    {
                        double cpuUsedMs = (cpu2 - proc.LastCpuTime).TotalMilliseconds;
                        double elapsedMs = (t2 - proc.LastCpuCheck).TotalMilliseconds;
                        if (elapsedMs > 0)
                        {
                            // CPU time used over wall time, spread across all cores. For example,
                            // 1,000 ms of CPU over 2,000 ms on 4 cores gives 1000 / 2000 / 4 × 100
                            // = 12.5%.
                            double cpuPct = Math.Round(cpuUsedMs / elapsedMs / Environment.ProcessorCount * 100.0, 1);
                            proc.CpuText = $"{cpuPct:F1}%";
                        }
                    }
                    proc.LastCpuTime = cpu2;
                    proc.LastCpuCheck = t2;

                    // Uptime
                    if (proc.StartTime != null)
                    {
                        // Total hours, so 25 hours of uptime shows as 25:00:00.
                        var uptime = DateTime.Now - proc.StartTime.Value;
                        // mm and ss are the minute and second parts of the uptime, shown after the
                        // hour count.
                        proc.StatusText = $"Running · PID {proc.Pid} · {(int)uptime.TotalHours:00}:{uptime:mm\\:ss}";
                    }
                }
                catch
                {
                    HandleCrash(proc);
                }
            }
        }
        UpdateTotals();
    }

    /// <summary>
    /// After a manual stop this only resets the row. Otherwise crash times are kept for 60 s, and
    /// when their count exceeds MaxRestartsPerMinute no restart is scheduled. With the default 5,
    /// the sixth crash within a minute trips it; a limit of 1 allows one restart.
    /// </summary>
    private async void HandleCrash(ProcessViewModel vm)
    {
        // While HandleCrash waits to restart, IsRunning is false, so later ticks skip the row and
        // do not report the same crash twice.
        vm.IsRunning = false;
        vm.Pid = null;
        vm.ProcessRef?.Dispose();
        vm.ProcessRef = null;
        vm.LastCrashTime = DateTime.Now;
        vm.CpuText = "—";
        vm.RamText = "—";

        // The crash is logged before the ManualStop check, so it appears in the log even on the
        // path that only resets the row.
        Log("⚠ " + vm.Name + " crashed!");

        if (vm.ManualStop)
        {
            vm.StatusText = "Idle  ";
            vm.StatusColor = GrayBrush;
            vm.StartVisible = Visibility.Visible;
            vm.StopVisible = Visibility.Collapsed;
            return;
        }

        var now = DateTime.Now;
        vm.RecentCrashes.Add(now);
        vm.RecentCrashes.RemoveAll(t => (now - t).TotalSeconds > 60);

        if (vm.RecentCrashes.Count > _config.MaxRestartsPerMinute)
        {
            vm.CircuitOpen = true;
            vm.StatusText = "Circuit Breaker OPEN  ";
            vm.StatusColor = RedBrush;
            vm.StartVisible = Visibility.Visible;
            vm.StopVisible = Visibility.Collapsed;
            Log($"🛑 {vm.Name}: crash limit (   {vm.RecentCrashes.Count}x em 60s) — auto-restart disabled  ");
            return;
        }

        if (vm.Config?.AutoRestart == true)
        {
            vm.RestartCount++;
            int delay = vm.Config.RestartDelayMs;
            // Integer division shows whole seconds; for example, 2,500 ms shows as "2s".
            vm.StatusText = $"Restarting in  {delay / 1000}s...";
            vm.StatusColor = YellowBrush;
            Log($"↻ {vm.Name}: auto-restart #{vm.RestartCount} em {delay}ms...");

            await Task.Delay(delay);
            // Rechecked after the wait: a manual stop or a manual start during the delay cancels
            // this relaunch.
            if (!vm.ManualStop && !vm.IsRunning)
            {
                LaunchProcess(vm);
            }
        }
        else
        {
            vm.StatusText = "Crashed";
            vm.StatusColor = RedBrush;
            vm.StartVisible = Visibility.Visible;
            vm.StopVisible = Visibility.Collapsed;
        }
    }

    private void UpdateTotals()
    {
        // Totals come from each row's displayed text, so a row still at "—" adds 0, and CPU and
        // RAM lag one tick behind the samples.
        var running = _processes.Where(p => p.IsRunning).ToList();
        int total = _processes.Count;
        int on = running.Count;
        
        double totalCpu = 0;
        double totalRam = 0;

        foreach (var p in running)
        {
            if (double.TryParse(p.CpuText.Replace("%", "").Replace("—", "0"), out double cpu))
                totalCpu += cpu;
            if (double.TryParse(p.RamText.Replace(" MB", "").Replace("—", "0"), out double ram))
                totalRam += ram;
        }

        TotalCpuText.Text = $"{totalCpu:F1}%";
        // At 1,024 MB or more the total switches to GB; for example, 1,536 MB shows as "1.50 GB".
        if (totalRam >= 1024)
            TotalRamText.Text = $"{(totalRam / 1024.0):F2} GB";
        else
            TotalRamText.Text = $"{totalRam:F0} MB";

        OnlineCountText.Text = $"{on} / {total}";

        // Rows with zero entries show Idle rather than All Online, because of the total > 0 test.
        if (on == total && total > 0)
        {
            ServerStatusDot.Fill = GreenBrush;
            ServerStatusText.Text = "All Online  ";
        }
        else if (on > 0)
        {
            ServerStatusDot.Fill = YellowBrush;
            ServerStatusText.Text = $"{on} Online";
        }
        else
        {
            ServerStatusDot.Fill = GrayBrush;
            ServerStatusText.Text = "Idle  ";
        }
    }

    private void Log(string message)
    {
        _logLines.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
        if (_logLines.Count > MaxLogLines)
        {
            _logLines.RemoveAt(0);
        }
        // The whole text block is rebuilt on every call, then scrolled so the newest line stays in
        // view.
        LogText.Text = string.Join("\n", _logLines);
        LogScroll.ScrollToEnd();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling turns the window's own close into a hide; only ExitApp ends the application.
        e.Cancel = true;
        Hide();
    }
}
