/*
 * Top-level settings bound from the SupervisorConfig JSON section; keys left out keep these
 * defaults.
 */
using System.Collections.Generic;

namespace MuSupervisor.Models;

public class SupervisorConfig
{
    public int MonitorIntervalMs { get; set; } = 2000;
    public int ApiPort { get; set; } = 5100;
    public int MaxRestartsPerMinute { get; set; } = 5;
    public List<ProcessConfig> Processes { get; set; } = new();
}
