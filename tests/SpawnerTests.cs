/*
 * End-to-end tests that run Spawner.exe under mono with a process id and a script path, then check
 * its exit code, Spawner.log and whether the script ran. Each test gets its own temp folder
 * holding the script, which records its working directory in a file named started.
 */
using System.Diagnostics;
using Xunit;

// The tests share the exe's Spawner.log, so they stay in one class: xunit runs them one at a time.
public class SpawnerTests
{
    static readonly string Exe = Path.GetFullPath(AppContext.BaseDirectory
        + "../../../../src/bin/Debug/net48/Spawner.exe");
    static readonly string Log = Path.GetDirectoryName(Exe) + "/Spawner.log";
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string Started => dir + "/started";

    static Process Start(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    static int Exit(Process p)
    {
        Assert.True(p.WaitForExit(30000));
        return p.ExitCode;
    }

    static Process Spawner(params string[] args)
    {
        // Removing the old log makes each Contains check see only this run's output.
        File.Delete(Log);
        return Start("mono", [Exe, .. args]);
    }

    static string ExitedPid()
    {
        // The pid of an already-finished process stands for a parent that is gone.
        using var p = Start("true");
        Exit(p);
        return p.Id.ToString();
    }

    string Script(bool runnable)
    {
        string path = dir + "/run.sh";
        // Writing to s and then renaming keeps the test from reading a half-written started file.
        File.WriteAllText(path, "#!/bin/sh\npwd > s && mv s started\n");
        // The binary literals are octal 755 (executable) and 644 (not executable).
        File.SetUnixFileMode(path, (UnixFileMode)(runnable ? 0b111_101_101 : 0b110_100_100));
        return path;
    }

    [Theory]
    [InlineData(true, "Done waiting for ")]
    [InlineData(false, "Failed to get process ")]
    public void StartsTheScriptInItsFolderOnceTheParentIsGone(bool parentRuns, string logged)
    {
        using var parent = parentRuns ? Start("sleep", "30") : null;
        string pid = parent?.Id.ToString() ?? ExitedPid();
        Assert.Equal(0, Exit(Spawner(pid, Script(true))));
        Assert.Contains(logged + pid, File.ReadAllText(Log));
        // The script can finish after Spawner exits, so this polls for up to 10 seconds (100 × 100
        // ms).
        for (int i = 0; i < 100 && !File.Exists(Started); i++) Thread.Sleep(100);
        Assert.Equal(dir + "\n", File.ReadAllText(Started));
        parent?.Kill();
    }

    [Fact]
    public void MissingExecutableExitsWithOne()
    {
        string missing = dir + "/missing.sh";
        Assert.Equal(1, Exit(Spawner(ExitedPid(), missing)));
        Assert.Contains("could not find " + missing, File.ReadAllText(Log));
    }

    [Fact]
    public void OtherThanTwoArgumentsAreOnlyLogged()
    {
        string script = Script(true);
        Assert.Equal(0, Exit(Spawner(ExitedPid(), script, "extra")));
        Assert.Contains(script + "\nextra", File.ReadAllText(Log));
        // This gives a wrongly launched script time to create started before absence is asserted.
        Thread.Sleep(1000);
        Assert.False(File.Exists(Started));
    }

    [Fact]
    public void UnstartableExecutableShowsTheErrorUntilOkIsPressed()
    {
        using var spawner = Spawner(ExitedPid(), Script(false));
        // xdotool waits for a visible window titled exactly OK and presses Return. timeout ends
        // the search after 30 seconds.
        Assert.Equal(0, Exit(Start("timeout", "30", "xdotool", "search", "--sync", "--onlyvisible",
            "--name", "^OK$", "key", "Return")));
        Assert.Equal(1, Exit(spawner));
    }
}
