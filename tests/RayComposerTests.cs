/*
 * Runs the built example as a child process for each test, with one stdin line per frame, and
 * checks what it printed. The output covers logger lines, the pin outputs of each frame and
 * "rcdev:" lines that record the driver calls in order. Each run ends at end of input, so the
 * device close and the library exit come last.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

public class RayComposerTests
{
    /// <summary>
    /// Selects device A and enables the laser in one frame; the tests append more pin settings to
    /// it.
    /// </summary>
    const string Open = "Device Id=RC Laser A;Laser Enable=1";

    // Runs the example as a user does, one input line a frame, and returns the lines it printed.
    static string[] Run(params string[] frames)
    {
        var start = new ProcessStartInfo("dotnet", "example.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // The trailing newline makes the last frame a whole line. An empty frame sets no pin but
        // still evaluates the node once more.
        process.StandardInput.Write(string.Join("\n", frames) + "\n");
        // Closing stdin ends the example's read loop, which then disposes the node and shuts the
        // startables down.
        process.StandardInput.Close();
        // Reading all output before waiting for exit keeps a full output pipe from stalling the
        // child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void StartLogsTheApiInitAndTheEndShutsTheLibraryDown()
    {
        var lines = Run("");
        Assert.Contains("Debug: RayComposer API Init. Result: 1", lines);
        Assert.Equal("rcdev: exit", lines.Last());
    }

    [Fact]
    public void DeviceIdListsNoneAndEveryDevice()
    {
        // The enum lists "None" first, then every enumerated device, and is printed before any
        // frame.
        Assert.Contains("Device Id: None, RC Laser A, RC Laser B", Run(""));
    }

    [Fact]
    public void SettingDeviceIdClosesTheOpenDeviceAndOpensTheNew()
    {
        var lines = Run("", "Device Id=RC Laser A", "Device Id=RC Laser B", "Device Id=None", "");
        Assert.Contains("Debug: RayComposer: Device RC Laser B successfully opened.", lines);
        // Switching from A to B closes A before opening B; "None" closes B and opens nothing.
        Assert.Equal(new[] { "rcdev: init", "rcdev: open RC Laser A", "rcdev: close RC Laser A", "rcdev: open RC Laser B",
            "rcdev: close RC Laser B", "rcdev: exit" }, lines.Where(line => line.StartsWith("rcdev:")));
    }

    [Fact]
    public void LaserEnableStartsAndStopsTheOutput()
    {
        var lines = Run("", "Device Id=RC Laser A", "Laser Enable=1", "Laser Enable=0");
        Assert.Equal(new[] { "rcdev: init", "rcdev: open RC Laser A", "rcdev: start output RC Laser A",
            "rcdev: stop output RC Laser A", "rcdev: close RC Laser A", "rcdev: exit" }, lines.Where(line => line.StartsWith("rcdev:")));
    }

    [Fact]
    public void WriteFrameWritesOnePointASlice()
    {
        var lines = Run(Open + ";X=0.5,-0.5;Y=0,1;Red=1,0;Green=0,1;Blue=0.5,0;Intensity=1,0.5;User1=0,1;User2=1,0;Sampling Rate=20000;Repetitions=3;Write Frame=1", "");
        // Worked values: X 0.5 gives 16383 and -0.5 gives -16384, Y 1 gives 32767, and Red 1 gives
        // 65535. Only one frame line may appear, so the empty second frame must write nothing.
        Assert.Equal(new[] { "rcdev: frame RC Laser A points 2 speed 20000 repeat 3", "rcdev: point 16383 0 65535 0 32767 65535 0 65535",
            "rcdev: point -16384 32767 0 65535 0 32767 65535 0" }, lines.Where(line => line.StartsWith("rcdev: frame") || line.StartsWith("rcdev: point")));
    }

    [Fact]
    public void ReadyOnlyWhileADeviceIsOpenAndTheLaserEnabled()
    {
        var lines = Run("", Open, "Laser Enable=0");
        // One Ready line per frame: 0 with no device, 1 once opened and enabled, and 0 again after
        // disabling.
        Assert.Equal(new[] { "Ready=0", "Ready=1", "Ready=0" }, lines.Where(line => line.StartsWith("Ready")));
        Assert.DoesNotContain(lines, line => line.Contains("Error"));
    }

    [Fact]
    public void DmxSenderSendsEveryFrameAsBytes()
    {
        var lines = Run("Device Id=RC Laser A;DMX Sender Enable=1;DMX Sender=0,0.5,1", "");
        // Both frames send, so DMX goes out every frame and not only on change: 0, 0.5 and 1 map
        // to 0, 127 and 255.
        Assert.Equal(2, lines.Count(line => line == "rcdev: dmx send RC Laser A: 0 127 255"));
    }

    [Fact]
    public void DmxReceiverOutputsWhatCameIn()
    {
        var lines = Run("Device Id=RC Laser A;DMX Sender Enable=1;DMX Sender=0,0.2,1;DMX Receiver Enable=1");
        // Three sent values plus 509 zeros make 512 channels, and 0.2 comes back as 0.2.
        Assert.Contains("Ready=0;DMX Receiver=0,0.2,1" + string.Concat(Enumerable.Repeat(",0", 509)), lines);
    }

    [Fact]
    public void PointValuesAreClampedToTheRangeAndAShorterSpreadHoldsItsLastValue()
    {
        var lines = Run(Open + ";X=-2,-1,1,2;Y=0;Red=-1,0,1,2;Green=0.5;Write Frame=1");
        // The longest spread (4 X slices) sets the point count. X -2 and -1 clamp to -32768, 1 and
        // 2 to 32767, and Red -1 and 2 to 0 and 65535. Green's single slice gives 32767 to every
        // point.
        Assert.Equal(new[] { "rcdev: point -32768 0 0 32767 0 0 0 0", "rcdev: point -32768 0 0 32767 0 0 0 0",
            "rcdev: point 32767 0 65535 32767 0 0 0 0", "rcdev: point 32767 0 65535 32767 0 0 0 0" },
            lines.Where(line => line.StartsWith("rcdev: point")));
    }

    [Fact]
    public void SamplingRateAndRepetitionsStayWithinTheirBounds()
    {
        var lines = Run(Open + ";Sampling Rate=100000;Repetitions=70000;Write Frame=1", "Sampling Rate=0;Repetitions=-1;Write Frame=1");
        // The first frame clamps down to 30000 and 65535, and the second, with 0 and -1, clamps up
        // to 1 and 1.
        Assert.Contains("rcdev: frame RC Laser A points 1 speed 30000 repeat 65535", lines);
        Assert.Contains("rcdev: frame RC Laser A points 1 speed 1 repeat 1", lines);
    }

    [Fact]
    public void ErrorsAreLoggedAndNothingIsWritten()
    {
        var lines = Run("Write Frame=1", "Device Id=RC Laser A;Write Frame=1", "Device Id=Unplugged");
        // -4 comes with no device open and -5 with a device open but the laser off; neither writes
        // a frame.
        Assert.Contains("Debug: RayComposer: Error -4 waiting for ready.", lines);
        Assert.Contains("Debug: RayComposer: Error -5 waiting for ready.", lines);
        Assert.Contains("Debug: RayComposer: Error -3 opening device Unplugged", lines);
        Assert.DoesNotContain(lines, line => line.StartsWith("rcdev: frame"));
    }

    [Fact]
    public void OpeningADeviceWhileTheLaserIsEnabledStartsItsOutputAndTheEndClosesIt()
    {
        var lines = Run("Laser Enable=1", "Device Id=RC Laser B");
        // Enabling the laser before any device is open means output starts as soon as the device
        // opens.
        Assert.Equal(new[] { "rcdev: init", "rcdev: open RC Laser B", "rcdev: start output RC Laser B", "rcdev: close RC Laser B",
            "rcdev: exit" }, lines.Where(line => line.StartsWith("rcdev:")));
    }

    [Fact]
    public void DmxSenderSendsAtMost512ClampedChannelsAndNothingWhenEmpty()
    {
        var lines = Run("Device Id=RC Laser A;DMX Sender Enable=1;DMX Sender=-1,2" + string.Concat(Enumerable.Repeat(",0.5", 598)), "DMX Sender=");
        // 2 + 598 = 600 values are cut to 512: -1 gives 0, 2 gives 255, and 510 slices of 0.5 give
        // 127. The empty second frame sends nothing.
        Assert.Equal(new[] { "rcdev: dmx send RC Laser A: 0 255" + string.Concat(Enumerable.Repeat(" 127", 510)) },
            lines.Where(line => line.StartsWith("rcdev: dmx send")));
    }
}
