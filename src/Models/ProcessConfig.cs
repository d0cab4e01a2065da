/*
 * Holds one supervised program's settings, bound from the Processes list; keys left out of the
 * file keep these defaults.
 */
namespace MuSupervisor.Models;

public class ProcessConfig
{
    public string Name { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string? WorkingDirectory { get; set; }
    public string? Arguments { get; set; }
    public bool AutoRestart { get; set; } = true;
    public int RestartDelayMs { get; set; } = 3000;
    public int StartOrder { get; set; } = 0;
}
