/*
 * Runs the built launcher DLL through dotnet on a non-Windows host, with HOME and the install root
 * in fresh temporary folders and shell scripts written under the root where the launcher looks for
 * its updater. Each test lays out files under the root, launches one command, and checks the exit
 * code, the combined stdout and stderr, and the task files left under HOME. Together they pin down
 * the updater search order, the exit-code handoff through a result file, task registration and
 * removal, dry-run output, and the usage error.
 */
using System.Runtime.Versioning;

namespace ONE.Tests;

[UnsupportedOSPlatform("windows")]
public class AutomationLauncherTests
{
    private readonly string home = Run.NewFolder();
    private readonly string root = Run.NewFolder();

    private (int Exit, string Output) Launch(params string[] arguments)
    {
        // The DLL is taken from the test's own output folder, and the stubs folder is put ahead of
        // PATH.
        return Run.Start(home, true, "dotnet", [Path.Combine(AppContext.BaseDirectory, "ONE.AutomationLauncher.dll"), .. arguments]);
    }

    private static void WriteScript(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Mode 755 (rwxr-xr-x), so the launcher can run the script directly.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    private string Updater => Path.Combine(root, "Updater", "OneUpdater.exe");

    /// <summary>
    /// Registered tasks show up as one file per task name in this folder under the test's HOME.
    /// </summary>
    private string TaskFile(string name) => Path.Combine(home, ".schtasks", name);

    [Fact]
    public void AutoUpdateReturnsTheUpdatersExitCode()
    {
        WriteScript(Updater, "exit 3");

        Assert.Equal(3, Launch("auto-update", "--root", root).Exit);
    }

    [Theory]
    [InlineData(" 7 ", 7)]
    [InlineData("done", 12)]
    public void AutoUpdateWaitsForTheResultOfAHandoff(string result, int expected)
    {
        // The script prints the result path it was given, writes the result in the background
        // after half a second, and exits 100 at once. The launcher must therefore wait for the
        // file. " 7 " is trimmed to exit code 7, while "done" is not a number and gives 12.
        WriteScript(Updater,
            $"echo \"result file: $ONE_UPDATER_RESULT\"\n(sleep 0.5; printf '{result}' > \"$ONE_UPDATER_RESULT\") &\nexit 100");

        var (exit, output) = Launch("auto-update", "--root", root);

        Assert.Equal(expected, exit);
        // The result path is read back from the script's own output, to check that the launcher
        // deletes the file after reading it.
        var resultFile = output.Split("result file: ")[1].Split('\n')[0];
        Assert.False(File.Exists(resultFile));
    }

    [Fact]
    public void AutoUpdateWithoutUpdaterFails()
    {
        var (exit, output) = Launch("auto-update", "--root", root);

        Assert.Equal(1, exit);
        Assert.Contains("ONE updater 없음: " + Updater, output);
    }

    [Fact]
    public void AutoUpdatePicksTheUpdaterInOrder()
    {
        var engine = Path.Combine(root, "Engine", "Updater");
        WriteScript(Path.Combine(engine, "OneUpdater.exe"), "exit 0");
        File.WriteAllText(Path.Combine(engine, "OneUpdater.csproj"), "");
        WriteScript(Updater, "exit 0");
        WriteScript(Path.Combine(root, "update.cmd"), "exit 0");
        string DryRun() => Launch("auto-update", "--root", root, "--dry-run").Output;

        // The order is: the Engine updater exe, then its csproj through dotnet run, then the
        // root's Updater exe, then update.cmd. Each step deletes the current winner so the next
        // one is chosen. update.cmd is passed only --quiet.
        Assert.Contains($"DRY-RUN: {engine}/OneUpdater.exe --root \"{root}\" --quiet", DryRun());
        File.Delete(Path.Combine(engine, "OneUpdater.exe"));
        Assert.Contains($"DRY-RUN: dotnet run --project \"{engine}/OneUpdater.csproj\" -- --root \"{root}\" --quiet", DryRun());
        Directory.Delete(Path.Combine(root, "Engine"), true);
        Assert.Contains($"DRY-RUN: {root}/Updater/OneUpdater.exe --root \"{root}\" --quiet", DryRun());
        File.Delete(Updater);
        Assert.Contains($"DRY-RUN: {root}/update.cmd --quiet", DryRun());
    }

    [Fact]
    public void RegisterKeepsBothTasksAndRunsTheUpdaterOnce()
    {
        WriteScript(Updater, "echo \"updater: $*\"");

        // Without auto-update.cmd, registration fails with exit 1 before any task is written.
        var missing = Launch("register-auto-update", "--root", root);
        Assert.Equal(1, missing.Exit);
        Assert.False(Directory.Exists(Path.Combine(home, ".schtasks")));

        File.WriteAllText(Path.Combine(root, "auto-update.cmd"), "");
        var (exit, output) = Launch("register-auto-update", "--root", root);

        Assert.Equal(0, exit);
        var command = $"command=\"{root}/auto-update.cmd\"\n";
        // One task repeats every 30 minutes and the other runs at logon. Both run the quoted
        // auto-update.cmd.
        Assert.Equal(command + "schedule=MINUTE\nmodifier=30\n", File.ReadAllText(TaskFile("ONE Auto Update")));
        Assert.Equal(command + "schedule=ONLOGON\nmodifier=\n", File.ReadAllText(TaskFile("ONE Auto Update Logon")));
        // Registration also runs the updater exactly once, with the root and --quiet.
        Assert.Single(output.Split('\n'), line => line == "updater: --root " + root + " --quiet");
        Assert.Contains("ONE 자동업데이트 작업 등록 완료.", output);
    }

    [Fact]
    public void UnregisterRemovesBothTasksAndIgnoresMissingOnes()
    {
        WriteScript(Updater, "exit 0");
        File.WriteAllText(Path.Combine(root, "auto-update.cmd"), "");
        Assert.Equal(0, Launch("register-auto-update", "--root", root).Exit);

        var (exit, output) = Launch("unregister-auto-update", "--root", root);

        Assert.Equal(0, exit);
        Assert.False(File.Exists(TaskFile("ONE Auto Update")));
        Assert.False(File.Exists(TaskFile("ONE Auto Update Logon")));
        Assert.Contains("ONE 자동업데이트 작업 제거 완료.", output);
        // Unregistering again after the tasks are gone still succeeds.
        Assert.Equal(0, Launch("unregister-auto-update", "--root", root).Exit);
    }

    [Fact]
    public void DryRunPrintsEachCommandAndRunsNothing()
    {
        File.WriteAllText(Path.Combine(root, "auto-update.cmd"), "");
        WriteScript(Updater, "echo updater ran");

        // The command and option names are matched without regard to case, and a single-dash -Root
        // is accepted.
        var (exit, output) = Launch("REGISTER-AUTO-UPDATE", "-Root", root, "--dry-run");

        Assert.Equal(0, exit);
        Assert.Equal(3, output.Split('\n').Count(line => line.StartsWith("DRY-RUN: ")));
        Assert.DoesNotContain("updater ran", output);
        Assert.False(Directory.Exists(Path.Combine(home, ".schtasks")));
    }

    /// <summary>
    /// The cases are no arguments, an unknown command, --root with no value, and an unknown option.
    /// All of them give exit 2 and the usage text.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("update")]
    [InlineData("auto-update", "--root")]
    [InlineData("auto-update", "--force")]
    public void BadArgumentsPrintUsage(params string[] arguments)
    {
        var (exit, output) = Launch(arguments);

        Assert.Equal(2, exit);
        Assert.Contains("Usage: ONE.AutomationLauncher", output);
    }
}
