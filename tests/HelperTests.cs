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
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    static readonly string Helper = Root + "src/bin/Debug/net48/_TestController.exe";
    static readonly string Library = Root + "stubs/SampleLibrary/bin/Debug/net48/SampleLibrary.dll";
    const string FormType = "SampleLibrary.SampleForm";

    readonly List<Process> started = new List<Process>();
    readonly Process launcher;

    public HelperTests()
    {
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

    Process Start(string fileName, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true };
        Process process = Process.Start(info);
        started.Add(process);
        return process;
    }

    Process StartHelper(params string[] args)
    {
        return Start("mono", new[] { Helper }.Concat(args).ToArray());
    }

    string WaitForTitle(string pattern)
    {
        for (int i = 0; i < 80; i++)
        {
            Process xdotool = Start("xdotool", "search", "--name", pattern, "getwindowname", "%@");
            string title = xdotool.StandardOutput.ReadToEnd().Trim();
            xdotool.WaitForExit();
            if (title != "")
                return title;
            Thread.Sleep(250);
        }
        throw new TimeoutException("No window titled " + pattern);
    }

    [Fact]
    public void HostsTheFormUntilTheLauncherEnds()
    {
        Process helper = StartHelper(Library, FormType, launcher.Id.ToString());

        WaitForTitle("^Hello ");
        Thread.Sleep(2000);
        Assert.False(helper.HasExited);

        launcher.Kill();
        Assert.True(helper.WaitForExit(20000));
    }

    [Fact]
    public void ShowsTheCulturesSatelliteResourcesOfAShadowCopiedLibrary()
    {
        StartHelper(Library, FormType, launcher.Id.ToString(), new Uri(Library).AbsoluteUri, "de");

        WaitForTitle("^Hallo ");
    }

    [Fact]
    public void ShadowCopiesTheLibraryUnlessNoShadowCopyIsGiven()
    {
        Process helper = StartHelper(Library, FormType, launcher.Id.ToString());
        Assert.NotEqual("Hello " + Library, WaitForTitle("^Hello "));
        helper.Kill();
        helper.WaitForExit();

        StartHelper(Library, FormType, launcher.Id.ToString(), "--noShadowCopy");
        Assert.Equal("Hello " + Library, WaitForTitle("^Hello "));
    }

    [Fact]
    public void ABadStartPrintsItsMessageAndEnds()
    {
        string noProcess = int.MaxValue.ToString();
        string[][] starts =
        {
            new[] { Library, FormType },
            new[] { Library, FormType, noProcess },
            new[] { Helper, "_TestController.Program", launcher.Id.ToString() },
        };
        foreach (string[] args in starts)
        {
            Process helper = StartHelper(args);
            Assert.True(helper.WaitForExit(20000), string.Join(" ", args));
            Assert.NotEqual("", helper.StandardOutput.ReadToEnd().Trim());
        }
    }
}
