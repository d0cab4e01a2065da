/*
 * Edits the supervisor settings in a window. The constructor copies the given config's numbers
 * into text boxes and clones each process entry into an observable list that the item list binds
 * to, so edits land on the copies rather than on the caller's objects. The add, delete and browse
 * handlers change that list, and the browse handlers reset ItemsSource so the rows redraw. Save
 * checks the interval and restart limit, builds a new SupervisorConfig, writes it with a fixed
 * logging section to the path from GetConfigPath, passes it to the save callback, then closes the
 * window after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MuSupervisor.Models;

namespace MuSupervisor;

public partial class ConfigWindow : Window
{
    /// <summary>
    /// Holds clones of the process entries and is the list the rows bind to and Save serializes, so
    /// closing or cancelling discards every row edit.
    /// </summary>
    private readonly ObservableCollection<ProcessConfig> _processConfigs;

    // Callback returns the updated Config so the supervisor can apply new process configs immediately
    private readonly SupervisorConfig _config;
    /// <summary>
    /// Invoked once per successful save, after the file write, with the newly built config object.
    /// </summary>
    private readonly Action<SupervisorConfig> _onSave;

    public ConfigWindow(SupervisorConfig config, Action<SupervisorConfig> onSave)
    {
        InitializeComponent();
        _config = config;
        _onSave = onSave;

        TxtMonitorInterval.Text = config.MonitorIntervalMs.ToString();
        TxtMaxRestarts.Text     = config.MaxRestartsPerMinute.ToString();
        TxtApiPort.Text         = config.ApiPort.ToString();

        // Only these seven properties are copied, so a ProcessConfig property not listed here is
        // not carried into the editable copy.
        _processConfigs = new ObservableCollection<ProcessConfig>(
            config.Processes.Select(p => new ProcessConfig
            {
                Name             = p.Name,
                ExecutablePath   = p.ExecutablePath,
                WorkingDirectory = p.WorkingDirectory,
                Arguments        = p.Arguments,
                AutoRestart      = p.AutoRestart,
                RestartDelayMs   = p.RestartDelayMs,
                StartOrder       = p.StartOrder,
            }));

        ProcessConfigList.ItemsSource = _processConfigs;
    }

    /// <summary>
    /// Close and Cancel both close without writing anything; the cloned entries are simply dropped.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void AddProcess_Click(object sender, RoutedEventArgs e)
    {
        // A new entry's order is one past the highest existing StartOrder, or 1 for an empty list;
        // for example, orders 1, 2 and 5 give 6, and gaps are not filled.
        var maxOrder = _processConfigs.Any() ? _processConfigs.Max(p => p.StartOrder) : 0;
        _processConfigs.Add(new ProcessConfig
        {
            Name             = "NovoProcesso",
            ExecutablePath   = "",
            WorkingDirectory = "",
            AutoRestart      = true,
            RestartDelayMs   = 3000,
            StartOrder       = maxOrder + 1,
        });
    }

    private void DeleteProcess_Click(object sender, RoutedEventArgs e)
    {
        // Each row's buttons carry their ProcessConfig in Tag, and removal is by reference, so the
        // right row goes even when two entries share a name.
        if (sender is Button btn && btn.Tag is ProcessConfig pc)
            _processConfigs.Remove(pc);
    }

    private void BrowseExe_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ProcessConfig pc) return;

        var dlg = new OpenFileDialog
        {
            Title            = $"Select executable for      {pc.Name}",
            Filter           = "Executables (*.exe)|*.exe|All files (*.*)|*.*        ",
            CheckFileExists  = true,
        };

        // Start in the currently saved exe folder if available
        if (!string.IsNullOrEmpty(pc.ExecutablePath))
        {
            // GetDirectoryName returns null for a root path, so the dialog only gets an
            // InitialDirectory that is non-null and still exists.
            var dir = Path.GetDirectoryName(pc.ExecutablePath);
            if (dir != null && Directory.Exists(dir))
                dlg.InitialDirectory = dir;
        }

        if (dlg.ShowDialog() == true)
        {
            // This sets the property directly, and only the ItemsSource reset below makes the row
            // show the new value.
            pc.ExecutablePath = dlg.FileName;
            // Auto-fill WorkingDirectory with the exe folder if it's empty
            if (string.IsNullOrEmpty(pc.WorkingDirectory))
                pc.WorkingDirectory = Path.GetDirectoryName(dlg.FileName) ?? "";
            // Force ItemsControl refresh so TextBox shows updated binding value
            ProcessConfigList.ItemsSource = null;
            ProcessConfigList.ItemsSource = _processConfigs;
        }
    }

    private void BrowseDir_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ProcessConfig pc) return;

        var dlg = new OpenFolderDialog
        {
            Title = $"Select working directory for          {pc.Name}"
        };

        // Start in the currently saved folder if available
        if (!string.IsNullOrEmpty(pc.WorkingDirectory) && Directory.Exists(pc.WorkingDirectory))
            dlg.InitialDirectory = pc.WorkingDirectory;

        // Only a confirmed selection changes the entry, and the row is redrawn the same way as in
        // BrowseExe_Click.
        if (dlg.ShowDialog() == true)
        {
            pc.WorkingDirectory = dlg.FolderName;
            // Force ItemsControl refresh so TextBox shows updated binding value
            ProcessConfigList.ItemsSource = null;
            ProcessConfigList.ItemsSource = _processConfigs;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // ── Validate numbers ──────────────────────────────────────────
        if (!int.TryParse(TxtMonitorInterval.Text, out var interval) || interval < 500)
        {
            SaveStatusText.Text       = "⚠ Minimum interval: 500ms";
            SaveStatusText.Foreground = FindResource("YellowWarnBrush") as System.Windows.Media.Brush;
            return;
        }
        // Each failed check shows a yellow warning and returns before anything is written or
        // passed to the callback.
        if (!int.TryParse(TxtMaxRestarts.Text, out var maxRestarts) || maxRestarts < 1)
        {
            SaveStatusText.Text       = "⚠ Min max restarts: 1   ";
            SaveStatusText.Foreground = FindResource("YellowWarnBrush") as System.Windows.Media.Brush;
            return;
        }

        // An unparsable port keeps the current one. _config is left untouched; the
        // callback receives this new object.
        var updated = new SupervisorConfig
        {
            MonitorIntervalMs     = interval,
            MaxRestartsPerMinute  = maxRestarts,
            ApiPort               = int.TryParse(TxtApiPort.Text, out var port) ? port : _config.ApiPort,
            Processes = _processConfigs.ToList(),
        };

        try
        {
            var configPath = GetConfigPath();

            // Write a properly structured appsettings.json
            var newJson = new Dictionary<string, object>
            {
                ["Logging"] = new Dictionary<string, object>
                {
                    ["LogLevel"] = new Dictionary<string, string>
                    {
                        ["Default"]              = "Information",
                        ["Microsoft.AspNetCore"] = "Warning"
                    }
                },
                ["SupervisorConfig"] = updated
            };

            // CamelCase turns properties such as MonitorIntervalMs into monitorIntervalMs, but
            // dictionary keys like Logging and SupervisorConfig keep their casing, because the
            // naming policy does not apply to dictionary keys.
            var options = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            // The whole file is overwritten, so only the Logging and SupervisorConfig sections
            // remain afterward.
            File.WriteAllText(configPath, JsonSerializer.Serialize(newJson, options));

            SaveStatusText.Text = $"✓ Saved at {Path.GetFileName(configPath)}";
            SaveStatusText.Foreground = FindResource("GreenOnlineBrush") as System.Windows.Media.Brush;

            // The callback runs only after the write succeeds, and an exception it throws is
            // caught below and shown as an error even though the file is already saved.
            _onSave(updated);

            // The window closes 800 ms later, keeping the saved message visible until then, and
            // the handler stops the timer on its first tick so Close runs once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            timer.Tick += (_, _) => { timer.Stop(); Close(); };
            timer.Start();
        }
        catch (Exception ex)
        {
            SaveStatusText.Text       = $"✗ Error {ex.Message}";
            SaveStatusText.Foreground = FindResource("RedOfflineBrush") as System.Windows.Media.Brush;
        }
    }

    /// <summary>
    /// The lookup checks for appsettings.json in the application base directory, then in the
    /// current directory. If neither file exists, it returns the base-directory path, so a save
    /// creates the file there.
    /// </summary>
    public static string GetConfigPath()
    {
        var peer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        if (File.Exists(peer)) return peer;
        var cwd = Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");
        if (File.Exists(cwd)) return cwd;
        return peer;
    }
}
