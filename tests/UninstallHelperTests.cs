/*
 * Calls the helper's private Main in-process through reflection, with "--isolated-worker" put
 * before the arguments. It covers the installation, preflight, data, registry and
 * upgrade-preflight operations, plus two Windows-only helpers. A refused operation returns 20 and
 * writes its reason to UninstallHelper-error.txt in the base folder, which Error reads back. Each
 * test builds its file tree under a unique temp folder. The registry test writes real keys under
 * HKEY_CURRENT_USER, so tests must not run in parallel with anything that uses those keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

public class UninstallHelperTests : IDisposable
{
    /// <summary>
    /// The type is loaded by name from the assembly beside the tests.
    /// </summary>
    private static readonly Type Helper = Assembly.Load("UninstallHelper").GetType("UninstallHelper");
    private readonly string baseDir = Path.Combine(Path.GetTempPath(), "uh-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Some tests never create baseDir, so it is checked before the delete.
    /// </summary>
    public void Dispose() { if (Directory.Exists(baseDir)) Directory.Delete(baseDir, true); }

    private static int Worker(params string[] args)
    {
        // The arguments become: flag, operation, root, product id, then any extras.
        var all = new string[args.Length + 1]; all[0] = "--isolated-worker"; args.CopyTo(all, 1);
        return (int)Helper.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { all });
    }

    /// <summary>
    /// This holds the message of the last refusal, so it only means something right after a call
    /// that returned 20.
    /// </summary>
    private static string Error() { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UninstallHelper-error.txt")); }

    private string Make(string relative, string text = "x")
    {
        string path = Path.Combine(baseDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void InstallationRemovesLogsAndComponentsAndRefusesOtherFiles()
    {
        string root = Path.Combine(baseDir, "app");
        Make("app/logs/run.log"); Make("app/components/tool/worker.exe"); Make("app/unins000.exe");
        // Removing logs and components must leave only the uninstaller in the root.
        Assert.Equal(0, Worker("installation", root, "graphic-explorer"));
        Assert.Equal(new[] { Path.Combine(root, "unins000.exe") }, Directory.GetFileSystemEntries(root));

        Make("app/readme.txt");
        // An unknown file makes the operation refuse with 20, and the file stays in place.
        Assert.Equal(20, Worker("installation", root, "graphic-explorer"));
        Assert.Contains("Installation still contains files", Error());
        Assert.True(File.Exists(Path.Combine(root, "readme.txt")));
    }

    private static object Call(string name, params object[] args) { return Helper.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }

    /// <summary>
    /// Each listed file holds its own name as its content, which the alias test relies on.
    /// UninstallFiles.txt lists itself first, then the files.
    /// </summary>
    private string Manifest(params string[] files)
    {
        string root = Path.Combine(baseDir, "app");
        foreach (string file in files) Make("app/" + file, file);
        File.WriteAllLines(Path.Combine(root, "UninstallFiles.txt"), new[] { "UninstallFiles.txt" }.Concat(files));
        return root;
    }

    [Fact]
    public void PreflightAcceptsManagedUninstallerAndIconFilesOnly()
    {
        string root = Manifest("GraphicExplorer.exe");
        // The uninstaller and the icon are not in the manifest but must still be accepted.
        Make("app/unins000.exe"); Make("app/psd-slim-tool-v1.2.ico");
        Assert.Equal(0, Worker("preflight", root, "psd-psb-safe-slim"));

        Make("app/notes.txt");
        Assert.Equal(20, Worker("preflight", root, "psd-psb-safe-slim"));
        Assert.Contains("Unknown user file must be moved before uninstall", Error());

        // Without the manifest, preflight cannot tell managed files from user files, so it
        // refuses.
        File.Delete(Path.Combine(root, "UninstallFiles.txt"));
        Assert.Equal(20, Worker("preflight", root, "psd-psb-safe-slim"));
        Assert.Contains("Installed file manifest missing", Error());
    }

    [Fact]
    public void PreflightChecksLegacyAliasesAgainstTheirCounterpartOrHash()
    {
        string root = Manifest("PSD&PSB安全瘦身工具.exe");
        // The legacy alias holds the same content as its managed counterpart, so preflight accepts
        // it. Once that content is changed, preflight refuses.
        string alias = Make("app/PSD&PSB瀹夊叏鐦﹁韩宸ュ叿.exe", "PSD&PSB安全瘦身工具.exe");
        Assert.Equal(0, Worker("preflight", root, "graphic-explorer"));

        File.WriteAllText(alias, "another build");
        Assert.Equal(20, Worker("preflight", root, "graphic-explorer"));
        Assert.Contains("Legacy file differs from its managed counterpart", Error());

        // With the alias gone, a historical package file with edited content is checked against a
        // stored hash and refused.
        File.Delete(alias); Make("app/开发日志.md", "edited");
        Assert.Equal(20, Worker("preflight", root, "graphic-explorer"));
        Assert.Contains("Historical package file was modified", Error());
    }

    /// <summary>
    /// The order matters: data[0] receives kept logs, data[1] holds the shared settings file, and
    /// data[2] sits inside the temp folder.
    /// </summary>
    private string[] DataRoots() { return new[] { "local", "roaming", "temp" }.Select(p => Path.Combine(baseDir, p, "GraphicExplorer")).ToArray(); }

    [Fact]
    public void DataKeepCopiesLogsUnderTheFirstDataRoot()
    {
        string root = Path.Combine(baseDir, "app"); Make("app/logs/run.log", "log text");
        string[] data = DataRoots();
        // The keep policy with the last scope copies the logs before the data roots are handled.
        Assert.Equal(0, Worker(new[] { "data", root, "image-resize", "keep", "last" }.Concat(data).ToArray()));
        string copy = Directory.GetFiles(Path.Combine(data[0], "uninstall-logs", "image-resize"), "run.log", SearchOption.AllDirectories).Single();
        Assert.Equal("log text", File.ReadAllText(copy));
        // The copy lands in uninstall-logs/product/<folder named by 17 digits>/run.log.
        Assert.Matches("^[0-9]{17}$", Path.GetFileName(Path.GetDirectoryName(copy)));
    }

    [Fact]
    public void DataDeleteLastCleansTempFilesAndDeletesTheDataRoots()
    {
        string[] data = DataRoots();
        foreach (string d in data) Make(Path.Combine(d, "settings.ini"));
        // The inbox folder name contains the lowercased user name. These files sit in the folder
        // that holds the third data root.
        string inbox = Make("temp/GraphicExplorer-psd-slim-" + Environment.UserName.ToLowerInvariant() + "-inbox/a.psd");
        string json = Make("temp/GraphicExplorer-layer-export-job.json"), other = Make("temp/other.json");
        Assert.Equal(0, Worker(new[] { "data", Path.Combine(baseDir, "app"), "psd-psb-safe-slim", "delete", "last" }.Concat(data).ToArray()));
        Assert.False(Directory.Exists(Path.GetDirectoryName(inbox)));
        Assert.False(File.Exists(json));
        // Only names matching the product's patterns are removed. other.json stays.
        Assert.True(File.Exists(other));
        Assert.DoesNotContain(data, Directory.Exists);
    }

    [Fact]
    public void DataDeleteSharedTrimsOnlyTheProductsSettings()
    {
        string[] data = DataRoots();
        string ini = Make(Path.Combine(data[1], "GraphicExplorer.ini"), string.Join("\n", new[] {
            "[standaloneTools]", "psd-slim\\path=a", "psd-slim-old\\path=b", "image-resize\\path=c",
            "[licensing]", "activationToken\\psd-psb-safe-slim=d", "softwareSession\\psd-psb-safe-slim\\id=e", "activationToken\\psd-psb-safe-slim-pro=f", "pendingPurchase\\image-resize=g" }));
        Assert.Equal(0, Worker(new[] { "data", Path.Combine(baseDir, "app"), "psd-psb-safe-slim", "delete", "shared" }.Concat(data).ToArray()));
        // Only keys whose segment equals "psd-slim" or "psd-psb-safe-slim" are removed. The "-old"
        // and "-pro" variants and other products stay, as do the section headers, so the match is
        // on whole segments rather than prefixes.
        Assert.Equal(new[] { "[standaloneTools]", "psd-slim-old\\path=b", "image-resize\\path=c", "[licensing]", "activationToken\\psd-psb-safe-slim-pro=f", "pendingPurchase\\image-resize=g" }, File.ReadAllLines(ini));
    }

    [Fact]
    public void RegistryRemovesOnlyARunValuePointingAtTheRootAndVendorKeysWhenLast()
    {
        string root = Path.Combine(baseDir, "app");
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // A Run value that points outside the root must survive.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) key.SetValue("GraphicExplorer", "\"" + Path.Combine(baseDir, "other", "GraphicExplorer.exe") + "\"");
        Assert.Equal(0, Worker("registry", root, "graphic-explorer"));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.NotNull(key.GetValue("GraphicExplorer"));

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) key.SetValue("GraphicExplorer", "\"" + Path.Combine(root, "GraphicExplorer.exe") + "\"");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\GraphicExplorer\GraphicExplorer\settings")) key.SetValue("theme", "dark");
        // delete-last removes the Run value that points into the root and deletes the whole vendor
        // key with its subkeys.
        Assert.Equal(0, Worker("registry", root, "graphic-explorer", "delete-last"));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key.GetValue("GraphicExplorer"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\GraphicExplorer"));
    }

    [Fact]
    public void UpgradePreflightPassesWhenNoProgramFileIsInUse()
    {
        Make("app/GraphicExplorer.exe"); Make("app/components/tool/helper.dll"); Make("app/unins000.exe");
        // Passes only while none of these files is held open by a process.
        Assert.Equal(0, Worker("upgrade-preflight", Path.Combine(baseDir, "app"), "graphic-explorer"));
    }

    [Fact]
    public void OperationsRefuseBadArguments()
    {
        string root = Path.Combine(baseDir, "app");
        string[] data = DataRoots();
        // Each case must return 20 with its own message. The last case uses a third data root that
        // is not one the helper accepts.
        foreach (var bad in new[] {
            new { Args = new[] { "installation", root, "photo-editor" }, Message = "Invalid product" },
            new { Args = new[] { "uninstall-all", root, "graphic-explorer" }, Message = "Unknown operation" },
            new { Args = new[] { "data", root, "graphic-explorer", "keep", "everything" }.Concat(data).ToArray(), Message = "Invalid cleanup policy" },
            new { Args = new[] { "data", root, "graphic-explorer", "delete", "last", data[0], data[1], Path.Combine(baseDir, "Documents") }, Message = "Unsafe data root" } })
        {
            Assert.Equal(20, Worker(bad.Args));
            Assert.Contains(bad.Message, Error());
        }
    }

    [Fact]
    public void WindowsOnlyPartsFollowTheirRules()
    {
        // Backslashes before a quote are doubled and the quote is escaped, so a\"b becomes
        // "a\\\"b". Trailing backslashes are doubled before the closing quote. All other
        // backslashes stay single.
        Assert.Equal("\"a\\\\\\\"b\"", Call("QuoteArgument", "a\\\"b"));
        Assert.Equal("\"C:\\dir\\\\\"", Call("QuoteArgument", "C:\\dir\\"));
        Assert.Equal("\"plain\\path\"", Call("QuoteArgument", "plain\\path"));
        // Wait result 0 gives false even with exit code 259. Wait result 0x102 gives true with 259
        // or with no exit code, and false with exit code 0.
        Assert.Equal(false, Call("ProcessMayStillRun", 0u, true, 259u));
        Assert.Equal(true, Call("ProcessMayStillRun", 0x102u, true, 259u));
        Assert.Equal(true, Call("ProcessMayStillRun", 0x102u, false, 0u));
        Assert.Equal(false, Call("ProcessMayStillRun", 0x102u, true, 0u));
    }
}
