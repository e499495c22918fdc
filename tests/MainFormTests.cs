/*
 * Drives the main window on its own STA thread and reaches its private controls and methods
 * through reflection. One test builds a temporary folder tree and simulates a file drop. It checks
 * which files the list accepts, that duplicates are ignored, and what the status label and the
 * clear button do. The other test adds two generated documents, one of them already processed, and
 * clicks start inside a real message loop. A timer then polls until the summary box has appeared
 * and the start button shows its idle text again. Each test instance gets its own temp folder,
 * which is deleted recursively on dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PsdSlimmer;
using Xunit;

public class MainFormTests : IDisposable
{
    /// <summary>
    /// The "N" Guid format gives a unique folder per test instance, so test runs never share files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "psdform-" + Guid.NewGuid().ToString("N"));

    public MainFormTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// GetField returns null for an unknown name, so a misspelled field name fails here with
    /// NullReferenceException rather than with a clear message.
    /// </summary>
    private static T Field<T>(MainForm form, string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

    /// <summary>
    /// Forms and drag-and-drop data objects need a single-threaded apartment. An exception left
    /// unhandled on a plain thread would end the process, so the exception is caught and rethrown
    /// on the calling thread after Join.
    /// </summary>
    private static void OnSta(Action action)
    {
        Exception failure = null;
        var thread = new Thread(() => { try { action(); } catch (Exception ex) { failure = ex; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) throw new Exception("UI thread failed", failure);
    }

    /// <summary>
    /// Empty content is enough because the listing test only looks at paths and extensions.
    /// </summary>
    private string Touch(string relative)
    {
        string path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void AddsOnlyPsdAndPsbFilesOnceAndClears()
    {
        // b sits two folders down and has an upper-case extension, so the folder scan must recurse
        // and match extensions case-insensitively. The .txt file and the .psd.bak file must not be
        // listed.
        string a = Touch("a.psd"), b = Touch(Path.Combine("sub", "deeper", "b.PSB"));
        Touch("notes.txt"); Touch(Path.Combine("sub", "c.psd.bak"));
        OnSta(() =>
        {
            using (var form = new MainForm())
            {
                form.Show();
                ListBox files = Field<ListBox>(form, "files");
                typeof(MainForm).GetMethod("AddFolder", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { dir });
                // The drop sends a again with its extension turned to upper case ("...a.psd"
                // becomes "...a.PSD"), plus b again. Both are already listed, so the list must
                // still hold two items.
                var drop = new DataObject(DataFormats.FileDrop, new[] { a.Substring(0, a.Length - 3) + "PSD", b });
                // OnDragDrop is protected on Control, so it is invoked through reflection on the
                // list box itself. This raises DragDrop the way a real drop would.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(files, new object[] { new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                // Items keep the order of the folder scan, and a keeps its first spelling rather
                // than the upper-case one from the drop.
                Assert.Equal(new object[] { a, b }, new[] { files.Items[0], files.Items[1] });
                Assert.Equal(2, files.Items.Count);
                Assert.Equal("已选择 2 个文件", Field<Label>(form, "status").Text);
                Field<Button>(form, "clear").PerformClick();
                Assert.Empty(files.Items);
                Assert.Equal("已选择 0 个文件", Field<Label>(form, "status").Text);
            }
        });
    }

    [Fact]
    public void RunProcessesEveryListedFileAndEndsInTheSummary()
    {
        // One document is cleaned beforehand by the command line, so the run must produce one save
        // and one skip.
        string smaller = Path.Combine(dir, "smaller.psd"), cleaned = Path.Combine(dir, "cleaned.psd");
        Psd.Write(smaller, 1, 300);
        Psd.Write(cleaned, 1, 300);
        Assert.Equal(0, Psd.Slim("--process \"" + cleaned + "\""));
        string workingDirectory = Environment.CurrentDirectory;
        // The engine resolves the Photoshop executable relative to the current directory (see the
        // FindPhotoshop test), so the stubs folder is made current. The finally block restores it
        // even if the UI thread fails.
        Environment.CurrentDirectory = Psd.Stubs;
        // These locals are written on the STA thread and read only after Join, so no extra locking
        // is needed.
        string status = null, log = null, startText = null, summary = null; int value = -1, maximum = 0;
        try
        {
            OnSta(() =>
            {
                // No using block here, because Application.Run shows this form and returns once it
                // is closed.
                var form = new MainForm();
                typeof(MainForm).GetMethod("AddPaths", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new[] { smaller, cleaned } });
                Button start = Field<Button>(form, "start");
                var watch = Stopwatch.StartNew();
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                // The run ends in a modal summary box: the timer closes it, then the window.
                timer.Tick += (s, e) =>
                {
                    // Any open form other than the main one is taken to be the summary box. Its
                    // caption is recorded, and the box is closed so the modal loop can end. The
                    // return gives the form one more tick to reset its button.
                    foreach (Form open in Application.OpenForms)
                        if (open != form) { summary = open.Text; open.Close(); return; }
                    // The check stops once the summary has been seen and the button is back to its
                    // idle text. The 90-second guard also stops it, so a run that hangs ends with
                    // failed assertions instead of a blocked test.
                    if ((summary != null && start.Text == "开始处理") || watch.Elapsed > TimeSpan.FromSeconds(90))
                    {
                        timer.Stop();
                        status = Field<Label>(form, "status").Text; log = Field<TextBox>(form, "log").Text; startText = start.Text;
                        ProgressBar progress = Field<ProgressBar>(form, "progress"); value = progress.Value; maximum = progress.Maximum;
                        form.Close();
                    }
                };
                // The timer starts before the click, because the click opens the modal summary,
                // which only the timer can close.
                form.Shown += (s, e) => { timer.Start(); start.PerformClick(); };
                Application.Run(form);
            });
        }
        finally { Environment.CurrentDirectory = workingDirectory; }
        Assert.Equal("完成", summary);
        // The status text reads processed/total, then the counts of success, skip and failure.
        Assert.Equal("2/2  成功 1  跳过 1  失败 0", status);
        Assert.Contains(smaller, log);
        Assert.Contains(cleaned, log);
        Assert.Equal(maximum, value);
        // Two files give a maximum of 200, so each file is worth 100 steps and the bar ends full.
        Assert.Equal(200, maximum);
        Assert.Equal("开始处理", startText);
    }
}
