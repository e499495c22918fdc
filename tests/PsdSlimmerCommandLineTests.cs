/*
 * Runs the real command-line tool on generated documents and checks its exit codes. The codes are
 * 0 for saved, 1 for skipped, 2 for failed, and 3 when the input or the editor executable is
 * missing. Each test also checks the per-document log that the tool writes beside the file. Each
 * instance works in its own temp folder.
 */
using System;
using System.IO;
using Xunit;

public class PsdSlimmerCommandLineTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "psdslim-" + Guid.NewGuid().ToString("N"));

    public PsdSlimmerCommandLineTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    private string File1(string name, int ancestors = 300) { string path = Path.Combine(dir, name); Psd.Write(path, 1, ancestors); return path; }

    /// <summary>
    /// The log path is the document path with ".psdslim.log" appended.
    /// </summary>
    private static string Log(string file) { return File.ReadAllText(file + ".psdslim.log"); }

    [Fact]
    public void SlimsAPsdWhoseXmpHoldsDocumentAncestors()
    {
        string file = File1("ancestors.psd");
        long before = new FileInfo(file).Length;
        Assert.Equal(0, Psd.Slim("--process \"" + file + "\""));
        Assert.True(new FileInfo(file).Length < before);
        Assert.Contains("成功", Log(file));
    }

    [Fact]
    public void SkipsTheAlreadyCleanedFile()
    {
        string file = File1("again.psd");
        Psd.Slim("--process \"" + file + "\"");
        byte[] cleaned = File.ReadAllBytes(file);
        // A second run must find nothing to remove, exit with 1 and leave the bytes exactly as the
        // first run left them.
        Assert.Equal(1, Psd.Slim("--process \"" + file + "\""));
        Assert.Equal(cleaned, File.ReadAllBytes(file));
        Assert.Contains("跳过", Log(file));
    }

    [Fact]
    public void FailsOnAFileThatIsNotAPsdAndLeavesItUntouched()
    {
        string file = Path.Combine(dir, "text.psd");
        File.WriteAllText(file, "not a Photoshop document");
        // Invalid input must give 2 without any write to the file.
        Assert.Equal(2, Psd.Slim("--process \"" + file + "\""));
        Assert.Equal("not a Photoshop document", File.ReadAllText(file));
        Assert.Contains("失败", Log(file));
    }

    [Fact]
    public void DeepModeIndexesTheRootDocument()
    {
        string file = File1("deep.psd");
        Assert.Equal(0, Psd.Slim("--process \"" + file + "\" --deep"));
        Assert.Contains("索引完成 depth=0", Log(file));
    }

    [Fact]
    public void MissingFileOrPhotoshopExitsWithThree()
    {
        string missing = Path.Combine(dir, "missing.psd");
        Assert.Equal(3, Psd.Slim("--process \"" + missing + "\""));
        string file = File1("nophotoshop.psd");
        // Running from the temp folder means the executable lookup finds no stub, so even a valid
        // file gives 3.
        Assert.Equal(3, Psd.Slim("--process \"" + file + "\"", dir));
        Assert.Contains("未找到 Photoshop.exe", Log(file));
    }
}
