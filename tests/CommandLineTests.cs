// Starts YTMusic.exe under Mono with the command lines that end on their own.
using System.Diagnostics;
using System.Drawing;

namespace YTMusic.Tests;

[TestFixture]
public class CommandLineTests
{
    /// <summary>
    /// Input is redirected so a test can write "N {json}" lines for the WebView2 stub to read.
    /// </summary>
    static Process Run(string args) => Process.Start(new ProcessStartInfo("mono", "YTMusic.exe " + args)
    {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        WorkingDirectory = TestContext.CurrentContext.TestDirectory
    })!;

    [Test]
    public void AccentTestWritesTheArtsAccent()
    {
        var app = Run("--accent-test " + AppTests.Serve(AppTests.Png(Color.FromArgb(200, 50, 50))));
        app.WaitForExit(30000);
        // The accent-test run writes its result to ytm-accent.txt in the temp folder.
        Assert.That(File.ReadAllText(Path.Combine(Path.GetTempPath(), "ytm-accent.txt")), Is.EqualTo("#d45454"));
    }

    [Test]
    public void ProbeWritesTheFirstStateAndExitsZero()
    {
        // Only two fields are sent; a self-test run writes the message as received without reading
        // its fields.
        string outFile = Path.Combine(Path.GetTempPath(), "probe.txt"), state = "{\"title\":\"Song\",\"playing\":true}";
        var app = Run("--probe " + outFile);
        app.StandardInput.WriteLine("0 " + state);
        Assert.That(app.WaitForExit(20000) && app.ExitCode == 0, Is.True);
        Assert.That(File.ReadAllText(outFile), Is.EqualTo(state));
    }

    [Test]
    public void SelfTestWithoutStateExitsOneAfterItsTimeout()
    {
        var app = Run("--selftest");
        // The wait is longer than the 30-second timer, after which Finish exits with 1.
        Assert.That(app.WaitForExit(60000), Is.True);
        Assert.That(app.ExitCode, Is.EqualTo(1));
    }
}
