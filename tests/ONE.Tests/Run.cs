using System.Diagnostics;

namespace ONE.Tests;

/// <summary>
/// Starts the built programs as child processes, the way users start them, with HOME set to a
/// folder of the test's own.
/// </summary>
internal static class Run
{
    public static readonly string Repository = FindRepository();
    public static readonly string Stubs = Path.Combine(Repository, "stubs");

    public static string NewFolder()
    {
        // The space checks that paths with spaces stay one argument.
        var folder = Path.Combine(Path.GetTempPath(), "one test " + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static (int Exit, string Output) Start(string home, bool stubsOnPath, string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.Environment["HOME"] = home;
        if (stubsOnPath)
        {
            startInfo.Environment["PATH"] = Stubs + Path.PathSeparator + startInfo.Environment["PATH"];
        }

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    private static string FindRepository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "ONE.slnx")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }
}
