using System.Diagnostics;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

public class StartTests
{
    [Fact]
    public void SoakSwitchRunsEffectsOnFakeBoardsAndExitsCleanly()
    {
        // The program's own start: Program.Main takes --soak, plays effects on three fake boards and exits with the verdict.
        var exe = typeof(Soak).Assembly.Location;
        using var p = Process.Start(new ProcessStartInfo(exe, "--soak 2") { UseShellExecute = false, CreateNoWindow = true })!;
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
    }
}
