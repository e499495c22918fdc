/*
 * Tests the engine's parts that work without a real image editor. It calls the private log reader
 * through reflection and checks the progress it derives from each line. It runs a full deep pass
 * on a generated PSB file and checks the bytes saved. It also checks which install folder the
 * executable lookup picks. Every test runs with the stubs folder as the current directory, and log
 * lines and progress values are collected through the engine's callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PsdSlimmer;
using Xunit;

public class PhotoshopEngineTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "psdengine-" + Guid.NewGuid().ToString("N"));
    private readonly string workingDirectory = Environment.CurrentDirectory;
    private readonly List<string> log = new List<string>();
    private readonly List<int> progress = new List<int>();

    /// <summary>
    /// Dispose puts the original working directory back and removes the temp folder.
    /// </summary>
    public PhotoshopEngineTests() { Directory.CreateDirectory(dir); Environment.CurrentDirectory = Psd.Stubs; }

    public void Dispose() { Environment.CurrentDirectory = workingDirectory; Directory.Delete(dir, true); }

    /// <summary>
    /// The constructor takes a log callback, the deep flag and a progress callback. Here the
    /// callbacks append to the lists that the assertions read.
    /// </summary>
    private PhotoshopEngine Engine(bool deep) { return new PhotoshopEngine(log.Add, deep, progress.Add); }

    [Fact]
    public void ProgressCountsRootItemsOfTheDepthZeroIndexAndLogsEachLineOnce()
    {
        string taskLog = Path.Combine(dir, "task.log");
        File.WriteAllLines(taskLog, new[] {
            "t 索引完成 depth=0 doc=a.psd layers=9 smartObjects=3",
            "t 打开 depth=0 layer=A id=1 visible=true key=k1",
            "t 打开 depth=1 layer=inner id=7 visible=true key=k2",
            "t 跳过外链/未知 depth=0 layer=B" });
        MethodInfo emit = typeof(PhotoshopEngine).GetMethod("EmitNewLogLines", BindingFlags.NonPublic | BindingFlags.Instance);
        PhotoshopEngine engine = Engine(false);
        // The array holds EmitNewLogLines's arguments. Reflection copies ref and out parameters
        // back into it, so the second call resumes from the updated values.
        object[] state = { taskLog, 0, 0, 0 };
        emit.Invoke(engine, state);
        // The index line gives three root items and reports 0. Each depth-0 line advances the
        // count: 1 of 3 gives 33, and 2 of 3 gives 66. The depth-1 line repeats 33, because nested
        // items do not count.
        Assert.Equal(new[] { 0, 33, 33, 66 }, progress);
        File.AppendAllText(taskLog, "t 无法识别内容键 depth=0 layer=C\n");
        emit.Invoke(engine, state);
        // The third root item gives 99 rather than 100. So 100 only comes from the end of the file
        // (see the PSB test).
        Assert.Equal(99, progress[progress.Count - 1]);
        Assert.Equal(5, log.Count);
        // After the two calls, the position is five lines in and both counters are at three, so no
        // line is read twice.
        Assert.Equal(new object[] { 5, 3, 3 }, new[] { state[1], state[2], state[3] });
    }

    [Fact]
    public void PsbIsSlimmedThroughThePsbSaveAndReportsOneHundred()
    {
        string file = Path.Combine(dir, "large.psb");
        Psd.Write(file, 2, 300);
        long before = new FileInfo(file).Length;
        // The file is version 2 with a large ancestor list, so deep mode must take the PSB save
        // path and still shrink it.
        ProcessResult result = Engine(true).Process(file);
        Assert.Equal(ResultState.Saved, result.State);
        // BytesSaved must equal the real change in file size, not an estimate.
        Assert.Equal(before - new FileInfo(file).Length, result.BytesSaved);
        Assert.True(result.BytesSaved > 0);
        Assert.Equal(100, progress[progress.Count - 1]);
    }

    [Fact]
    public void FindPhotoshopTakesTheHighestSortingFolderWhen2025HasNone()
    {
        // The 2025 and CS6 folders have no executable, so they must be passed over. Of the folders
        // that do have one, 2024 sorts highest.
        foreach (string folder in new[] { "Adobe Photoshop 2025", "Adobe Photoshop CS6" }) Directory.CreateDirectory(Path.Combine(dir, "Adobe", folder));
        foreach (string folder in new[] { "Adobe Photoshop 2023", "Adobe Photoshop 2024" }) { Directory.CreateDirectory(Path.Combine(dir, "Adobe", folder)); File.WriteAllText(Path.Combine(dir, "Adobe", folder, "Photoshop.exe"), ""); }
        Environment.CurrentDirectory = dir;
        object found = typeof(PhotoshopEngine).GetMethod("FindPhotoshop", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        // The result is relative because the current directory is the folder that holds "Adobe".
        Assert.Equal(Path.Combine("Adobe", "Adobe Photoshop 2024", "Photoshop.exe"), found);
    }
}
