namespace MuSupervisor.Models;

/// <summary>
/// Mutable state of one supervised process; internal members are reachable only within this
/// assembly.
/// </summary>
public class ProcessState
{
    public string Name { get; set; } = string.Empty;
    public ProcessStatus Status { get; set; }
    public int? Pid { get; set; }
    public double CpuPercent { get; set; }
    public double RamMB { get; set; }
    public TimeSpan Uptime { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? LastCrashTime { get; set; }
    public int RestartCount { get; set; }
    public bool CircuitOpen { get; set; }

    // Markerar om processen stoppades manuellt (ska ej auto-starta)
    public bool ManualStop { get; set; } = true;

    // Sliding window: senaste crashtider (för circuit breaker)
    internal List<DateTime> RecentCrashes { get; set; } = [];

    // Intern state för CPU-beräkning
    internal TimeSpan LastCpuTime { get; set; }
    internal DateTime LastCpuCheck { get; set; }
}

public enum ProcessStatus
{
    Stopped,
    Starting,
    Running,
    Crashed,
    /// <summary>
    /// Separate from Crashed; the CircuitOpen flag is held alongside this status.
    /// </summary>
    CircuitOpen
}
