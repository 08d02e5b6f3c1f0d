/*
 * Runs the built ONE.ChromeExtensionSetup.exe under mono from a setup folder below a temporary
 * root. The root holds manifest.json, and HOME points to a fresh folder. The constructor seeds
 * three Chrome extension keys in mono's file-backed registry under HOME. The tests check which
 * keys survive, what the stubs on PATH report for Chrome and explorer, that dry-run only prints,
 * and the exit codes for a bad argument or a missing manifest.
 */
namespace ONE.Tests;

public class ChromeExtensionSetupTests
{
    private readonly string home = Run.NewFolder();
    private readonly string root = Run.NewFolder();

    public ChromeExtensionSetupTests()
    {
        File.WriteAllText(Path.Combine(root, "manifest.json"), "{}");
        // "broken" points at the .config folder with a trailing slash and version 0.0. "elsewhere"
        // has another path, and "released" has version 1.0. Only "broken" is expected to be
        // removed.
        WriteKey("broken", Path.Combine(home, ".config") + "/", "0.0");
        WriteKey("elsewhere", "/opt/extension", "0.0");
        WriteKey("released", Path.Combine(home, ".config"), "1.0");
    }

    private string Keys => Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "google", "chrome", "extensions");

    private void WriteKey(string name, string path, string version)
    {
        Directory.CreateDirectory(Path.Combine(Keys, name));
        File.WriteAllText(Path.Combine(Keys, name, "values.xml"),
            $"<values><value name=\"path\" type=\"string\">{path}</value><value name=\"version\" type=\"string\">{version}</value></values>");
    }

    private (int Exit, string Output) Setup(string folder, bool stubsOnPath, params string[] arguments)
    {
        // The tool ships inside the extension, in a folder below its root.
        var directory = Path.Combine(folder, "setup");
        Directory.CreateDirectory(directory);
        // The build configuration is taken from the test output path, so bin/Debug/<framework>
        // gives Debug.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var built = Path.Combine(Run.Repository, "src", "ONE.ChromeExtensionSetup", "bin", configuration, "net48", "ONE.ChromeExtensionSetup.exe");
        var exe = Path.Combine(directory, "ONE.ChromeExtensionSetup.exe");
        // Overwriting lets one test call Setup more than once.
        File.Copy(built, exe, true);
        return Run.Start(home, stubsOnPath, "mono", [exe, .. arguments]);
    }

    /// <summary>
    /// The key names are sorted so the comparisons do not depend on directory listing order.
    /// </summary>
    private string[] KeyNames() => Directory.GetDirectories(Keys).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public void SetupRemovesTheBrokenKeyAndStartsChromeAndExplorer()
    {
        var (exit, output) = Setup(root, true);

        Assert.Equal(0, exit);
        Assert.Equal(["elsewhere", "released"], KeyNames());
        Assert.Contains("chrome: open chrome://extensions/", output);
        Assert.Contains($"explorer: [/select,] [{root}/manifest.json]", output);
        // The root folder is also printed indented on its own line.
        Assert.Contains("   " + root + "\n", output);
    }

    [Fact]
    public void DryRunPrintsEachActionAndChangesNothing()
    {
        File.WriteAllText(Path.Combine(root, "chrome-extension-setup.html"), "");

        var (exit, output) = Setup(root, true, "--DRY-RUN");

        Assert.Equal(0, exit);
        Assert.Contains("DRY-RUN: remove broken Chrome registry key: broken", output);
        Assert.Contains("DRY-RUN: set clipboard: " + root, output);
        // With the stubs on PATH, the Chrome path is found there. Without them, as below, the URL
        // is started directly.
        Assert.Contains($"DRY-RUN: start Chrome: {Run.Stubs}/chrome.exe chrome://extensions/", output);
        Assert.Contains($"DRY-RUN: explorer.exe /select, {root}/manifest.json", output);
        // The HTML guide is opened only when it exists in the root.
        Assert.Contains($"DRY-RUN: start {root}/chrome-extension-setup.html", output);
        Assert.Equal(["broken", "elsewhere", "released"], KeyNames());
        Assert.DoesNotContain("chrome: open", output);
        Assert.DoesNotContain("explorer:", output);

        Assert.Contains("DRY-RUN: start chrome://extensions/", Setup(root, false, "--dry-run").Output);
    }

    [Fact]
    public void UnknownArgumentOrMissingManifestFails()
    {
        var (exit, output) = Setup(root, true, "--force");
        Assert.Equal(2, exit);
        Assert.Contains("Usage: ONE.ChromeExtensionSetup [--dry-run]", output);
        // A usage error (exit 2) removes no keys and starts nothing.
        Assert.Equal(3, KeyNames().Length);
        Assert.DoesNotContain("chrome:", output);

        var elsewhere = Run.NewFolder();
        (exit, output) = Setup(elsewhere, true);
        // Running from a folder with no manifest fails with exit 1 and names the path it checked.
        Assert.Equal(1, exit);
        Assert.Contains($"manifest.json not found: {elsewhere}/setup/manifest.json", output);
    }
}
