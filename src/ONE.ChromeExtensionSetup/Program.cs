using System.Diagnostics;
using Microsoft.Win32;

namespace ONE.ChromeExtensionSetup;

internal static class Program
{
    /// <summary>
    /// Windows Forms clipboard calls need a single-threaded apartment thread, so TrySetClipboard
    /// depends on this attribute.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var dryRun = args.Any(arg => string.Equals(arg, "--dry-run", StringComparison.OrdinalIgnoreCase));
        // The only accepted argument is --dry-run in any letter case. For example, "--DRY-RUN" is
        // accepted, while "-n" makes this array non-empty and the program exits with 2.
        var unknown = args.Where(arg => !string.Equals(arg, "--dry-run", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (unknown.Length > 0)
        {
            Console.Error.WriteLine("Usage: ONE.ChromeExtensionSetup [--dry-run]");
            return 2;
        }

        // If no ancestor holds manifest.json, the base directory is used as-is, so the existence
        // check below fails and the program returns 1.
        var root = FindRootFrom(AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
        var shellPath = Path.Combine(root, "chrome-extension-setup.html");
        var manifest = Path.Combine(root, "manifest.json");
        if (!File.Exists(manifest))
        {
            Console.Error.WriteLine("manifest.json not found: " + manifest);
            return 1;
        }

        // The registry cleanup runs before Chrome is started.
        RemoveBrokenChromeRegistry(dryRun);
        TrySetClipboard(root, dryRun);
        StartChromeExtensionsPage(dryRun);
        StartExplorerSelect(manifest, dryRun);
        if (File.Exists(shellPath))
        {
            StartShell(shellPath, dryRun);
        }

        Console.WriteLine();
        Console.WriteLine("ONE Chrome 확장 설치/갱신");
        Console.WriteLine("1. Chrome 확장 관리 화면에서 개발자 모드를 켭니다.");
        Console.WriteLine("2. [압축해제된 확장 프로그램을 로드]를 누릅니다.");
        Console.WriteLine("3. 아래 폴더를 선택합니다. 경로는 클립보드에도 복사되어 있습니다.");
        Console.WriteLine("   " + root);
        Console.WriteLine("4. 이미 로드되어 있으면 ONE 카드의 새로고침 버튼을 누릅니다.");
        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// Deletes subkeys under the current user's Chrome Extensions key that have the version value
    /// "0.0" and whose path equals the roaming AppData folder. The comparison ignores case and
    /// trailing separators. Entries with no path, any other version or any other path are kept. The
    /// key is opened writable so that DeleteSubKeyTree can run.
    /// </summary>
    private static void RemoveBrokenChromeRegistry(bool dryRun)
    {
        using var extensions = Registry.CurrentUser.OpenSubKey(@"Software\Google\Chrome\Extensions", writable: true);
        if (extensions is null)
        {
            return;
        }

        var appData = TrimDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        foreach (var name in extensions.GetSubKeyNames())
        {
            using var registryEntry = extensions.OpenSubKey(name);
            // If the subkey can't be opened, both values become empty strings and the entry is
            // skipped.
            var path = Convert.ToString(registryEntry?.GetValue("path")) ?? string.Empty;
            var version = Convert.ToString(registryEntry?.GetValue("version")) ?? string.Empty;
            if (path.Length == 0 || !string.Equals(version, "0.0", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.Equals(TrimDirectory(path), appData, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (dryRun)
            {
                Console.WriteLine("DRY-RUN: remove broken Chrome registry key: " + name);
                continue;
            }

            // GetSubKeyNames returns an array fetched before the loop, so deleting keys doesn't
            // disturb the iteration. No exception is raised if the key is already gone.
            extensions.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
        }
    }

    private static void TrySetClipboard(string value, bool dryRun)
    {
        if (dryRun)
        {
            Console.WriteLine("DRY-RUN: set clipboard: " + value);
            return;
        }

        try
        {
            System.Windows.Forms.Clipboard.SetText(value);
        }
        catch
        {
            // The installer should still open the Chrome page when clipboard access is unavailable.
        }
    }

    private static void StartChromeExtensionsPage(bool dryRun)
    {
        var chrome = FindChrome();
        if (chrome is not null)
        {
            if (dryRun)
            {
                Console.WriteLine("DRY-RUN: start Chrome: " + chrome + " chrome://extensions/");
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = chrome,
                UseShellExecute = false,
                Arguments = "chrome://extensions/",
            });
            return;
        }

        StartShell("chrome://extensions/", dryRun);
    }

    private static void StartExplorerSelect(string manifestPath, bool dryRun)
    {
        if (dryRun)
        {
            Console.WriteLine("DRY-RUN: explorer.exe /select, " + manifestPath);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            UseShellExecute = false,
            Arguments = "/select, \"" + manifestPath + "\"",
        });
    }

    private static void StartShell(string target, bool dryRun)
    {
        if (dryRun)
        {
            Console.WriteLine("DRY-RUN: start " + target);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = target,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Checks Program Files, then Program Files (x86), then LocalAppData for a per-user install,
    /// then each PATH entry. The first existing chrome.exe is returned, or null if none is found.
    /// </summary>
    private static string? FindChrome()
    {
        var candidates = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        };
        foreach (var root in candidates)
        {
            // The ProgramFiles(x86) variable can be unset, which gives null here.
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            var path = Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
            if (File.Exists(path))
            {
                return path;
            }
        }

        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var dir in pathEnv.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Quotes are stripped from quoted PATH entries. If an entry holds invalid
                // characters, the exception is caught below.
                var path = Path.Combine(dir.Trim('"'), "chrome.exe");
                if (File.Exists(path))
                {
                    return path;
                }
            }
            catch
            {
                // Ignore malformed PATH entries.
            }
        }

        return null;
    }

    private static string TrimDirectory(string path)
    {
        // All trailing separators are removed, so "C:\" becomes "C:".
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Walks from start through each parent up to the drive root and returns the first directory
    /// holding manifest.json, or null if none does.
    /// </summary>
    private static string? FindRootFrom(string start)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(start));
        while (directory is not null)
        {
            if (File.Exists(Path.Combine(directory.FullName, "manifest.json")))
            {
                return directory.FullName;
            }

            directory = directory.Parent;
        }

        return null;
    }
}
