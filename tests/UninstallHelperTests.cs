using System;
using System.IO;
using System.Reflection;
using Xunit;

public class UninstallHelperTests : IDisposable
{
    private static readonly Type Helper = Assembly.Load("UninstallHelper").GetType("UninstallHelper");
    private readonly string baseDir = Path.Combine(Path.GetTempPath(), "uh-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(baseDir)) Directory.Delete(baseDir, true); }

    private static int Worker(params string[] args)
    {
        var all = new string[args.Length + 1]; all[0] = "--isolated-worker"; args.CopyTo(all, 1);
        return (int)Helper.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { all });
    }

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
        Assert.Equal(0, Worker("installation", root, "graphic-explorer"));
        Assert.Equal(new[] { Path.Combine(root, "unins000.exe") }, Directory.GetFileSystemEntries(root));

        Make("app/readme.txt");
        Assert.Equal(20, Worker("installation", root, "graphic-explorer"));
        Assert.Contains("Installation still contains files", Error());
        Assert.True(File.Exists(Path.Combine(root, "readme.txt")));
    }
}
