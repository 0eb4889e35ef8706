/*
 * Tests launch the helper as a child process whose XDG_DATA_HOME is a fresh temporary directory,
 * then check its exit code, its standard output and the files under the updates root. xUnit builds
 * a new instance for each test, so each test gets its own directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class HelperTests {
    readonly string data = Directory.CreateTempSubdirectory().FullName;
    string Root => Path.Combine(data, "DrariTor.com", "Updates");

    // Runs SyviTia.exe as Workstation does, with the updates root under a fresh XDG_DATA_HOME.
    (int code, string output) Run(params string[] args){
        string exe = Path.Combine(AppContext.BaseDirectory, "SyviTia.exe");
        // Off Windows the executable runs under mono, so its path is passed as mono's first
        // argument.
        ProcessStartInfo info = new ProcessStartInfo(OperatingSystem.IsWindows() ? exe : "mono") { RedirectStandardOutput = true, RedirectStandardInput = true };
        if(!OperatingSystem.IsWindows()) info.ArgumentList.Add(exe);
        foreach(string arg in args) info.ArgumentList.Add(arg);
        info.Environment["XDG_DATA_HOME"] = data;
        using Process p = Process.Start(info)!;
        // Closing input gives the helper end-of-file at once instead of leaving it waiting.
        p.StandardInput.Close();
        // Reading all output before waiting keeps a full pipe from stalling the child.
        string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void PrepareRefusesAnyPathButTheUpdatesRoot(){
        string other = Path.Combine(data, "Other", "Updates");
        Assert.Equal(2, Run("--prepare-update-root", other).code);
        // The refusal must happen before any directory is created.
        Assert.False(Directory.Exists(Path.Combine(data, "Other")));
        string line = Assert.Single(File.ReadAllLines(Path.Combine(Root, "last-update.log")));
        Assert.EndsWith("Update helper failed before completion: InvalidOperationException.", line);
    }

    [Theory]
    [InlineData("E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855", "en")]
    [InlineData("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", "de")]
    public void UpdateRefusesARequestThatBreaksItsRules(string digest, string language){
        string folder = Path.Combine(Root, "workstation-1"); Directory.CreateDirectory(folder);
        string installer = Path.Combine(folder, "setup.exe"); File.WriteAllBytes(installer, new byte[0]);
        // The test's own process id is passed as the process to wait on.
        var (code, output) = Run("--update-after-exit", Environment.ProcessId.ToString(), installer, digest, language, Path.Combine(data, "DrariTor Workstation.exe"));
        Assert.Equal(2, code);
        Assert.DoesNotContain("READY", output);
        Assert.True(File.Exists(installer));
    }
}
