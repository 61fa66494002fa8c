using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Runs the built helper as its users do (mono _TestController.exe ARGS) on the stand-in library,
// under the display that xvfb-run gives the test run.
public class HelperTests : IDisposable
{
    /// <summary>
    /// Goes four directories up from the test output folder to the repository root, which ends in a
    /// slash so the paths below can be appended.
    /// </summary>
    private static readonly string s_root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    private static readonly string s_helper = s_root + "src/bin/Debug/net48/_TestController.exe";
    private static readonly string s_library = s_root + "stubs/SampleLibrary/bin/Debug/net48/SampleLibrary.dll";
    private const string FormType = "SampleLibrary.SampleForm";

    private readonly List<Process> started = new List<Process>();
    private readonly Process launcher;

    public HelperTests()
    {
        // A long sleep whose id the helper watches; killing it should end the helper.
        launcher = Start("sleep", "60");
    }

    public void Dispose()
    {
        foreach (Process process in started)
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    private Process Start(string fileName, params string[] args)
    {
        // Redirected so that xdotool's output and the helper's messages can be read.
        ProcessStartInfo info = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true };
        Process process = Process.Start(info);
        started.Add(process);
        return process;
    }

    private Process StartHelper(params string[] args)
    {
        return Start("mono", new[] { s_helper }.Concat(args).ToArray());
    }

    private string WaitForTitle(string pattern)
    {
        // 80 tries 250 ms apart allow about 20 seconds before the timeout.
        for (int i = 0; i < 80; i++)
        {
            Process xdotool = Start("xdotool", "search", "--name", pattern, "getwindowname", "%@");
            string title = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            // Empty output means no window title matched the pattern yet.
            if (title != "")
                return title;
            Thread.Sleep(250);
        }
        throw new TimeoutException("No window titled " + pattern);
    }

    [Fact]
    public void HostsTheFormUntilTheLauncherEnds()
    {
        Process helper = StartHelper(s_library, FormType, launcher.Id.ToString());

        WaitForTitle("^Hello ");
        Thread.Sleep(2000);
        Assert.False(helper.HasExited);

        launcher.Kill();
        Assert.True(helper.WaitForExit(20000));
    }

    [Fact]
    public void ShowsTheCulturesSatelliteResourcesOfAShadowCopiedLibrary()
    {
        // Adds the library's file URI and the culture "de", so the title should come from the
        // German strings.
        StartHelper(s_library, FormType, launcher.Id.ToString(), new Uri(s_library).AbsoluteUri, "de");

        WaitForTitle("^Hallo ");
    }

    [Fact]
    public void ShadowCopiesTheLibraryUnlessNoShadowCopyIsGiven()
    {
        Process helper = StartHelper(s_library, FormType, launcher.Id.ToString());
        // A shadow copy loads from another path, so the path in the title differs from s_library.
        Assert.NotEqual("Hello " + s_library, WaitForTitle("^Hello "));
        helper.Kill();
        helper.WaitForExit();

        StartHelper(s_library, FormType, launcher.Id.ToString(), "--noShadowCopy");
        Assert.Equal("Hello " + s_library, WaitForTitle("^Hello "));
    }

    [Fact]
    public void ABadStartPrintsItsMessageAndEnds()
    {
        // A process id that is expected not to exist.
        string noProcess = int.MaxValue.ToString();
        string[][] starts =
        {
            new[] { s_library, FormType },
            new[] { s_library, FormType, noProcess },
            new[] { s_helper, "_TestController.Program", launcher.Id.ToString() },
            new[] { s_library, "SampleLibrary.NoSuchForm", launcher.Id.ToString() },
        };
        // Each start lacks the launcher id, names an absent process, names a type from the helper
        // itself, or names a type missing from the library.
        foreach (string[] args in starts)
        {
            Process helper = StartHelper(args);
            Assert.True(helper.WaitForExit(20000), string.Join(" ", args));
            Assert.NotEqual("", helper.StandardOutput.ReadToEnd().Trim());
        }
    }
}
