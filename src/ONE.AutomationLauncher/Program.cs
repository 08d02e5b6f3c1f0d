/*
 * Parses a command and options, then runs the updater once, registers scheduled tasks that run
 * auto-update.cmd, or removes those tasks. Registration creates two tasks, one every 30 minutes
 * and one at logon, and then runs an update immediately. Every child process is started through
 * RunProcess, which in dry-run mode only prints the command line and reports success. Exit codes
 * are 0 on success, 2 for usage errors, 1 for other exceptions, or whatever the child process or
 * schtasks returned.
 */
using System.Diagnostics;
using System.Text;

namespace ONE.AutomationLauncher;

internal static class Program
{
    private const string UpdateTaskName = "ONE Auto Update";
    private const string LogonTaskName = "ONE Auto Update Logon";

    /// <summary>
    /// Argument errors from parsing print their message and then the usage text, returning 2. An
    /// unrecognised command also returns 2.
    /// </summary>
    private static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;

        try
        {
            var options = Options.Parse(args);
            return options.Command switch
            {
                "auto-update" => RunAutoUpdate(options),
                "register-auto-update" => RegisterAutoUpdate(options),
                "unregister-auto-update" => UnregisterAutoUpdate(options),
                _ => Usage(2)
            };
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return Usage(2);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static int RegisterAutoUpdate(Options options)
    {
        var autoUpdateCmd = Path.Combine(options.Root, "auto-update.cmd");
        if (!File.Exists(autoUpdateCmd))
        {
            Console.Error.WriteLine($"auto-update.cmd 없음: {autoUpdateCmd}");
            return 1;
        }

        // The task path is quoted so a root containing spaces stays a single command in /TR. /F
        // overwrites an existing task with the same name, so registering again succeeds.
        var createResult = RunSchtasks(options, false,
            "/Create",
            "/TN", UpdateTaskName,
            "/TR", QuoteForTask(autoUpdateCmd),
            "/SC", "MINUTE",
            "/MO", "30",
            "/F");
        if (createResult != 0)
        {
            return createResult;
        }

        var logonResult = RunSchtasks(options, false,
            "/Create",
            "/TN", LogonTaskName,
            "/TR", QuoteForTask(autoUpdateCmd),
            "/SC", "ONLOGON",
            "/F");
        if (logonResult != 0)
        {
            return logonResult;
        }

        // The update runs straight after registration. If it fails, its code is returned, but both
        // tasks stay registered.
        var runResult = RunAutoUpdate(options);
        if (runResult != 0)
        {
            return runResult;
        }

        Console.WriteLine("ONE 자동업데이트 작업 등록 완료.");
        return 0;
    }

    private static int UnregisterAutoUpdate(Options options)
    {
        // Failures are ignored so that deleting a task that does not exist does not stop the
        // second delete. The method therefore always reports success.
        RunSchtasks(options, true, "/Delete", "/TN", UpdateTaskName, "/F");
        RunSchtasks(options, true, "/Delete", "/TN", LogonTaskName, "/F");
        Console.WriteLine("ONE 자동업데이트 작업 제거 완료.");
        return 0;
    }

    private static int RunAutoUpdate(Options options)
    {
        // Lookup order is OneUpdater.exe, then the project through dotnet run, then the legacy
        // update.cmd in the root.
        var updaterDir = ResolveUpdaterDir(options.Root);
        var updaterExe = Path.Combine(updaterDir, "OneUpdater.exe");
        var updaterProject = Path.Combine(updaterDir, "OneUpdater.csproj");

        if (File.Exists(updaterExe))
        {
            return RunUpdaterProcess(options, updaterExe,
                ["--root", options.Root, "--quiet"]);
        }

        if (File.Exists(updaterProject))
        {
            return RunUpdaterProcess(options, "dotnet",
                ["run", "--project", updaterProject, "--", "--root", options.Root, "--quiet"]);
        }

        var legacy = Path.Combine(options.Root, "update.cmd");
        if (File.Exists(legacy))
        {
            return RunProcess(options, legacy, ["--quiet"], false, false);
        }

        Console.Error.WriteLine($"ONE updater 없음: {updaterExe}");
        return 1;
    }

    /// <summary>
    /// Engine\Updater wins whenever that directory exists. Otherwise Updater is returned without
    /// checking that it exists.
    /// </summary>
    private static string ResolveUpdaterDir(string root)
    {
        var engineUpdater = Path.Combine(root, "Engine", "Updater");
        if (Directory.Exists(engineUpdater))
        {
            return engineUpdater;
        }

        return Path.Combine(root, "Updater");
    }

    private static int RunUpdaterProcess(Options options, string fileName, IReadOnlyList<string> arguments)
    {
        // A unique temp path is handed to the child in ONE_UPDATER_RESULT. When the child exits
        // with 100, the code polls for that file every 200 ms for up to 10 minutes and returns the
        // code written in it. Unparsable text or a timeout both give 12. In dry-run the exit is 0,
        // so no polling happens.
        var resultPath = Path.Combine(Path.GetTempPath(), "one-updater-" + Guid.NewGuid().ToString("N") + ".exit");
        var exit = RunProcess(options, fileName, arguments, false, false, resultPath);
        if (exit != 100)
        {
            return exit;
        }

        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(resultPath))
            {
                var text = File.ReadAllText(resultPath, Encoding.ASCII).Trim();
                File.Delete(resultPath);
                return int.TryParse(text, out var code) ? code : 12;
            }

            Thread.Sleep(200);
        }

        return 12;
    }

    private static int RunSchtasks(Options options, bool ignoreFailure, params string[] arguments)
    {
        return RunProcess(options, "schtasks.exe", arguments, false, ignoreFailure);
    }

    private static int RunProcess(
        Options options,
        string fileName,
        IReadOnlyList<string> arguments,
        bool waitForTempResult,
        bool ignoreFailure,
        string? updaterResultPath = null)
    {
        // QuoteIfNeeded only shapes this printed line. Real arguments go through ArgumentList.
        if (options.DryRun)
        {
            Console.WriteLine("DRY-RUN: " + fileName + " " + string.Join(" ", arguments.Select(QuoteIfNeeded)));
            return 0;
        }

        // Children run with the root as their working directory. ArgumentList quotes each argument
        // separately, so values with spaces arrive intact.
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = options.Root,
            UseShellExecute = false
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (!string.IsNullOrWhiteSpace(updaterResultPath))
        {
            startInfo.Environment["ONE_UPDATER_RESULT"] = updaterResultPath;
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start: " + fileName);

        process.WaitForExit();
        // With ignoreFailure set, any exit code becomes 0. A process that cannot start still
        // throws.
        return ignoreFailure ? 0 : process.ExitCode;
    }

    private static int Usage(int exitCode)
    {
        Console.Error.WriteLine("Usage: ONE.AutomationLauncher <auto-update|register-auto-update|unregister-auto-update> [--root <path>] [--dry-run]");
        return exitCode;
    }

    /// <summary>
    /// The value is wrapped in double quotes with no escaping of quotes inside it.
    /// </summary>
    private static string QuoteForTask(string value)
    {
        return "\"" + value + "\"";
    }

    private static string QuoteIfNeeded(string value)
    {
        // For example, "C:\My Apps" is quoted, while "--quiet" is printed as is.
        return value.Any(char.IsWhiteSpace) ? "\"" + value + "\"" : value;
    }

    private sealed record Options(string Command, string Root, bool DryRun)
    {
        public static Options Parse(string[] args)
        {
            if (args.Length == 0)
            {
                throw new ArgumentException("Command is required.");
            }

            // The command is trimmed and lowercased, so "Auto-Update" matches the switch in Main.
            var command = args[0].Trim().ToLowerInvariant();
            // Without --root, the root is the launcher's own directory.
            var root = AppContext.BaseDirectory;
            var dryRun = false;

            for (var i = 1; i < args.Length; i++)
            {
                var argument = args[i];
                // --root and -Root are both accepted in any case. The next argument is consumed as
                // the value, and if the flag is given twice the later value wins.
                if (string.Equals(argument, "--root", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(argument, "-Root", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException("Missing value for " + argument);
                    }

                    root = args[++i];
                    continue;
                }

                if (string.Equals(argument, "--dry-run", StringComparison.OrdinalIgnoreCase))
                {
                    dryRun = true;
                    continue;
                }

                // Any other token, including a second positional argument, is rejected as a usage
                // error.
                throw new ArgumentException("Unknown argument: " + argument);
            }

            // Trailing separators are trimmed so every path built from Root and passed as --root
            // has one canonical form. A bare drive root such as "C:\" keeps its separator.
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            return new Options(command, root, dryRun);
        }
    }
}
