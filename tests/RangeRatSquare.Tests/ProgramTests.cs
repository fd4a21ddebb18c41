using System.Diagnostics;
using Xunit;

namespace RangeRatSquare.Tests;

public class ProgramTests
{
    [Fact]
    public void SelfTest_RunAsTheProgram_PassesEveryCheck()
    {
        // The build copies the exe beside the tests with its .config, whose dllmap lets Mono get
        // past AllocConsole.
        string folder = AppContext.BaseDirectory;
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "RangeRatSquare.exe")}\" --selftest")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = folder
        };
        using var process = Process.Start(start)!;
        // Its few lines fit the pipe, so it can end before they're read. Mono's exit alone can
        // take up to a minute.
        bool exited = process.WaitForExit(120000);
        if (!exited) process.Kill();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(exited, output);
        Assert.True(process.ExitCode == 0, output + process.StandardError.ReadToEnd());
        Assert.Contains("ALL PASSED", output);
        Assert.DoesNotContain("FAIL", output);
    }

    [Fact]
    public void Settings_MissingFileIsWrittenWithDefaults_AndAFilesValuesAreRead()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "settings.json");

        var first = Settings.Load(path);
        Assert.True(File.Exists(path));
        var again = Settings.Load(path);
        foreach (var s in new[] { first, again })
        {
            Assert.Equal(("127.0.0.1", 921, "Square", "", 3, 2, false, 1, -1),
                (s.RangeRatHost, s.RangeRatPort, s.DeviceName, s.DeviceAddress, s.RearmSeconds, s.SpinMode, s.LogRaw, s.DirectionSign, s.SpinAxisSign));
        }

        File.WriteAllText(path, "{\"RangeRatPort\": 5000, \"DeviceAddress\": \"D4:2E:11:22:33:44\", \"LogRaw\": true}");
        var edited = Settings.Load(path);
        Assert.Equal((5000, "D4:2E:11:22:33:44", true, "Square"), (edited.RangeRatPort, edited.DeviceAddress, edited.LogRaw, edited.DeviceName));

        // A file that isn't JSON leaves the defaults.
        File.WriteAllText(path, "RangeRatPort = 5000");
        Assert.Equal(921, Settings.Load(path).RangeRatPort);
        Directory.Delete(folder, true);
    }
}
