/*
 * Checks that supervisor settings, read with the same builder calls the application uses, bind
 * onto SupervisorConfig and its process list. One test writes a full settings file into a
 * temporary directory, loads it, binds the section and compares every field. The other loads the
 * appsettings.json next to the test assembly and checks only that the section exists.
 */
using Microsoft.Extensions.Configuration;
using MuSupervisor.Models;
using Xunit;

namespace MuSupervisor.Tests;

public class SettingsTests
{
    // The same calls as the MainWindow constructor.
    private static ConfigurationRoot Load(string configPath) =>
        (ConfigurationRoot)new ConfigurationBuilder()
            .SetBasePath(Path.GetDirectoryName(configPath)!)
            .AddJsonFile(Path.GetFileName(configPath), optional: false, reloadOnChange: true)
            .Build();

    [Fact]
    public void SavedSettingsBindEveryField()
    {
        // The shape ConfigWindow.BtnSave_Click writes: section names as written, camelCase keys.
        const string json = """
        {
          "Logging": { "LogLevel": { "Default": "Information", "Microsoft.AspNetCore": "Warning" } },
          "SupervisorConfig": {
            "monitorIntervalMs": 750,
            "apiPort": 6200,
            "maxRestartsPerMinute": 2,
            "processes": [
              {
                "name": "Worker",
                "executablePath": "C:\\Apps\\Worker\\Worker.exe",
                "workingDirectory": "C:\\Apps\\Worker",
                "arguments": "--queue jobs",
                "autoRestart": true,
                "restartDelayMs": 1500,
                "startOrder": 2
              },
              {
                "name": "Gateway",
                "executablePath": "C:\\Apps\\Gateway\\Gateway.exe",
                "workingDirectory": "",
                "arguments": null,
                "autoRestart": false,
                "restartDelayMs": 4000,
                "startOrder": 1
              }
            ]
          }
        }
        """;
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "appsettings.json");
            File.WriteAllText(path, json);
            // The using declaration ends with the try block, so the configuration is disposed
            // before the finally deletes the directory.
            using var configuration = Load(path);

            // Keys match properties case-insensitively, so monitorIntervalMs fills
            // MonitorIntervalMs. Get returns null when the section is missing, which the NotNull
            // check catches.
            var config = configuration.GetSection("SupervisorConfig").Get<SupervisorConfig>();

            Assert.NotNull(config);
            Assert.Equal(750, config.MonitorIntervalMs);
            Assert.Equal(6200, config.ApiPort);
            Assert.Equal(2, config.MaxRestartsPerMinute);
            Assert.Equal(2, config.Processes.Count);

            // Array entries bind in file order, not by startOrder: Worker is at index 0 even
            // though its startOrder is 2.
            var worker = config.Processes[0];
            Assert.Equal("Worker", worker.Name);
            Assert.Equal(@"C:\Apps\Worker\Worker.exe", worker.ExecutablePath);
            Assert.Equal(@"C:\Apps\Worker", worker.WorkingDirectory);
            Assert.Equal("--queue jobs", worker.Arguments);
            Assert.True(worker.AutoRestart);
            Assert.Equal(1500, worker.RestartDelayMs);
            Assert.Equal(2, worker.StartOrder);

            var gateway = config.Processes[1];
            Assert.Equal("Gateway", gateway.Name);
            Assert.Equal(@"C:\Apps\Gateway\Gateway.exe", gateway.ExecutablePath);
            Assert.Equal("", gateway.WorkingDirectory);
            Assert.Null(gateway.Arguments);
            Assert.False(gateway.AutoRestart);
            Assert.Equal(4000, gateway.RestartDelayMs);
            Assert.Equal(1, gateway.StartOrder);
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    [Fact]
    public void ShippedSettingsLoad()
    {
        // AppContext.BaseDirectory is where the test assembly runs, so the shipped file must be
        // copied to the output folder or Load throws.
        using var configuration = Load(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));

        Assert.True(configuration.GetSection("SupervisorConfig").Exists());
    }
}
