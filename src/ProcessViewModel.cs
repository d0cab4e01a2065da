/*
 * Holds one supervised process's state for display. The runtime data, such as the process handle,
 * PID, run flags, crash times and CPU sample baseline, are plain auto-properties that raise no
 * change notification, so bound views do not refresh when they change. The display properties
 * (status text and colour, CPU and RAM text, start and stop button visibility, and the icon) raise
 * PropertyChanged on every set, even when the new value equals the old one. A new instance starts
 * idle and grey, with the start button shown and the stop button collapsed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using MuSupervisor.Models;

namespace MuSupervisor;

public class ProcessViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name               { get; set; } = "";
    public ProcessConfig Config      { get; set; } = null!;
    public Process? ProcessRef       { get; set; }
    public int? Pid                  { get; set; }
    public bool IsRunning            { get; set; }
    public bool CircuitOpen          { get; set; }
    public bool IsWindowVisible      { get; set; } = true;
    public bool ManualStop           { get; set; } = true;
    public DateTime? StartTime       { get; set; }
    public DateTime? LastCrashTime   { get; set; }
    public int RestartCount          { get; set; }
    public TimeSpan LastCpuTime      { get; set; }
    public DateTime LastCpuCheck     { get; set; }
    public List<DateTime> RecentCrashes { get; set; } = new();

    private string _statusText       = "Idle  ";
    private Brush  _statusColor      = Brushes.Gray;
    private string _cpuText          = "—";
    private string _ramText          = "—";
    private Visibility _startVisible = Visibility.Visible;
    private Visibility _stopVisible  = Visibility.Collapsed;
    private string _visibilityIcon   = "👁";

    public string StatusText       { get => _statusText;       set { _statusText = value;     OnChanged(); } }
    public Brush  StatusColor      { get => _statusColor;      set { _statusColor = value;    OnChanged(); } }
    public string CpuText          { get => _cpuText;          set { _cpuText = value;        OnChanged(); } }
    public string RamText          { get => _ramText;          set { _ramText = value;        OnChanged(); } }
    public Visibility StartVisible { get => _startVisible;     set { _startVisible = value;   OnChanged(); } }
    public Visibility StopVisible  { get => _stopVisible;      set { _stopVisible = value;    OnChanged(); } }
    public string VisibilityIcon   { get => _visibilityIcon;   set { _visibilityIcon = value; OnChanged(); } }

    /// <summary>
    /// CallerMemberName fills prop with the calling property's name, so setting CpuText raises
    /// PropertyChanged for "CpuText". The null-conditional call skips raising when nothing is
    /// subscribed.
    /// </summary>
    private void OnChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
