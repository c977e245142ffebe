/*
 * Runs command-line switches through Ui.Main and checks the exit codes and their effects: the
 * setup report file, the setup PNG, the autostart Run registry entry, and how the Tailscale and
 * bridge rows are derived. Switch names are matched regardless of case, as the mixed-case calls
 * show.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace MuseDesktop.Tests;

public class CommandTests
{
    /// <summary>
    /// These are the report's row ids in their required order; the bridge row is index 2.
    /// </summary>
    private static readonly string[] CheckIds =
        { "tailscale_installed", "tailscale_connected", "bridge_listening", "sshd", "ssh_authorized_keys" };

    private static string[] Report()
    {
        var file = Path.Combine(Ui.NewDataDir(), "report.txt");
        // The switch returns 0 when it is given an output file; without one it returns 2.
        Assert.Equal(0, Ui.Main("--setup-report", file));
        return File.ReadAllLines(file);
    }

    [Fact]
    public void SetupReportWritesOneLinePerCheckInOrder()
    {
        var lines = Report();
        Assert.Equal(CheckIds, lines.Select(l => l.Split(':')[0]));
        // Each line has the form "id: STATE - detail", and the detail must not be empty.
        Assert.All(lines, l => Assert.Matches(@"^\w+: (OK|WARN|MISSING) - .+", l));
        Assert.Equal(2, Ui.Main("--setup-report"));
    }

    [Fact]
    public void SetupSnapshotDrawsThePng()
    {
        var file = Path.Combine(Ui.NewDataDir(), "setup.png");
        Assert.Equal(0, Ui.Main("--SETUP-SNAPSHOT", file));
        using var image = Image.FromFile(file);
        Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat);
        Assert.True(image.Width > 300 && image.Height > 300);
    }

    [Fact]
    public void AutoStartCommandsWriteAndRemoveTheRunEntry()
    {
        Assert.Equal(0, Ui.Main("--enable-autostart"));
        Assert.True(AutoStart.IsEnabled());
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal($"\"{typeof(MainForm).Assembly.Location}\" --minimized", run!.GetValue("DeskBridge"));
        Assert.Equal(0, Ui.Main("--Disable-Autostart"));
        Assert.False(AutoStart.IsEnabled());
        // A list that pairs --minimized with the switch is not taken as a one-shot command.
        Assert.False(AutoStart.TryRunCommand(new[] { "--minimized", "--enable-autostart" }, out _));
    }

    [Fact]
    public void TailscaleIsFoundOnPathAndItsStateRead()
    {
        var dir = Ui.NewDataDir();
        var exe = Path.Combine(dir, "tailscale.exe");
        // The fake tailscale.exe is a shell script that prints a status JSON with BackendState
        // "Stopped"; chmod makes it executable.
        File.WriteAllText(exe, "#!/bin/sh\necho '{\"BackendState\":\"Stopped\"}'\n");
        Process.Start("chmod", "+x " + exe)!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH lists a folder that does not exist before the script's folder, so the lookup must
        // move past entries that do not exist.
        Environment.SetEnvironmentVariable("PATH", "/nowhere;" + dir);
        try
        {
            var lines = Report();
            Assert.Equal("tailscale_installed: OK - " + exe, lines[0]);
            // A Stopped backend is reported on the connected row as "turned off".
            Assert.Contains("turned off", lines[1]);
        }
        finally
        {
            // PATH is process-wide, so it is restored for the tests that run after this one.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void BridgeRowComesFromTheBridgeInTheProcessElseFromItsPort()
    {
        using var bridge = new BridgeServer(Ui.NewDataDir());
        bridge.Start();
        // Report passes no bridge object, so this row can only come from the port held by the
        // started bridge.
        Assert.Equal($"bridge_listening: OK - 127.0.0.1:{BridgeServer.Port}", Report()[2]);
        bridge.Paused = true;
        // Given the bridge object itself, a paused bridge yields Warn.
        Assert.Equal(CheckState.Warn, SetupChecks.Run(bridge)[2].State);
        bridge.Dispose();
        // Once the bridge is disposed the port is free, and the row becomes MISSING.
        Assert.StartsWith("bridge_listening: MISSING", Report()[2]);
    }
}
