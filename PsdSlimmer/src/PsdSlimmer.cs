using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PsdSlimmer
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Command-line mode never shows a window, and no progress callback is passed to the
            // engine. Exit codes: 0 saved, 1 skipped, 2 failed, 3 when an exception escapes.
            if (args.Length >= 2 && args[0] == "--process")
            {
                var cliLog = new StringBuilder();
                try
                {
                    // Deep mode is on only when the third argument is exactly "--deep".
                    bool deep = args.Length >= 3 && args[2] == "--deep";
                    using (var engine = new PhotoshopEngine(s => { cliLog.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + s); }, deep, null))
                    {
                        var result = engine.Process(args[1]);
                        Environment.ExitCode = result.State == ResultState.Failed ? 2 : (result.State == ResultState.Skipped ? 1 : 0);
                    }
                }
                catch (Exception ex)
                {
                    cliLog.AppendLine(ex.ToString());
                    Environment.ExitCode = 3;
                }
                // The log goes next to the input, so "a.psd" gives "a.psd.psdslim.log". A failed
                // write is swallowed so the exit code already set stands.
                try { File.WriteAllText(args[1] + ".psdslim.log", cliLog.ToString(), Encoding.UTF8); } catch { }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    internal sealed class MainForm : Form
    {
        private readonly ListBox files = new ListBox();
        private readonly Button addFiles = new Button();
        private readonly Button addFolder = new Button();
        private readonly Button clear = new Button();
        private readonly Button start = new Button();
        private readonly CheckBox deepClean = new CheckBox();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly TextBox log = new TextBox();
        private readonly Label status = new Label();
        private readonly Label timeInfo = new Label();
        private readonly Label authorInfo = new Label();
        private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer();
        private readonly Stopwatch runWatch = new Stopwatch();
        /// <summary>
        /// Full paths compared case-insensitively, so the same file reached by dialog, drop or
        /// folder scan is kept once. The ListBox mirrors this set in insertion order.
        /// </summary>
        private readonly HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-null exactly while a run is in progress, so StartClick also uses it as the running
        /// flag.
        /// </summary>
        private CancellationTokenSource cancellation;

        public MainForm()
        {
            Text = "PSD/PSB 安全瘦身工具";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Width = 820; Height = 620; MinimumSize = new Size(680, 500);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9F);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 8, 8, 4) };
            SetupButton(addFiles, "选择文件", 92);
            SetupButton(addFolder, "选择文件夹", 104);
            SetupButton(clear, "清空", 72);
            SetupButton(start, "开始处理", 104);
            deepClean.Text = "深度清理嵌入式智能对象（较慢）";
            deepClean.AutoSize = true;
            deepClean.Margin = new Padding(14, 6, 0, 0);
            top.Controls.AddRange(new Control[] { addFiles, addFolder, clear, start, deepClean });
            files.Dock = DockStyle.Top; files.Height = 190; files.HorizontalScrollbar = true; files.AllowDrop = true;
            files.DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            files.DragDrop += (s, e) => AddDropped((string[])e.Data.GetData(DataFormats.FileDrop));
            status.Dock = DockStyle.Top; status.Height = 30; status.Padding = new Padding(8, 7, 8, 0); status.Text = "可选择文件、文件夹，或拖入此窗口";
            timeInfo.Dock = DockStyle.Top; timeInfo.Height = 26; timeInfo.Padding = new Padding(8, 5, 8, 0); timeInfo.Text = "已用时间：00:00:00    预计剩余：--";
            progress.Dock = DockStyle.Top; progress.Height = 20;
            log.Dock = DockStyle.Fill; log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.BackColor = Color.White;
            log.Font = new Font("Consolas", 9F);
            authorInfo.Dock = DockStyle.Bottom; authorInfo.Height = 27; authorInfo.Padding = new Padding(8, 6, 10, 0);
            authorInfo.TextAlign = ContentAlignment.MiddleRight; authorInfo.Text = "制作者：示例作者  |  联系邮箱：author@mail.example"; authorInfo.ForeColor = Color.DimGray;
            // The Fill log is added first so it takes whatever space is left. The docked controls
            // added later are laid out outermost, which puts the button panel at the very top and
            // the author line at the bottom.
            Controls.Add(log); Controls.Add(authorInfo); Controls.Add(progress); Controls.Add(timeInfo); Controls.Add(status); Controls.Add(files); Controls.Add(top);
            addFiles.Click += AddFilesClick;
            addFolder.Click += AddFolderClick;
            clear.Click += (s, e) => { paths.Clear(); files.Items.Clear(); UpdateCount(); };
            start.Click += StartClick;
            uiTimer.Interval = 1000;
            uiTimer.Tick += (s, e) => UpdateTimeInfo(false);
            // Closing only requests cancellation; the worker notices it before starting its next
            // file.
            FormClosing += (s, e) => { if (cancellation != null) cancellation.Cancel(); };
        }

        private static void SetupButton(Button b, string text, int width) { b.Text = text; b.Width = width; b.Height = 28; }

        private void AddFilesClick(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "Photoshop 文件|*.psd;*.psb", Multiselect = true, Title = "选择一个或多个 PSD/PSB 文件" })
                if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames);
        }

        private void AddFolderClick(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择包含 PSD/PSB 的文件夹（会扫描子文件夹）" })
                if (dialog.ShowDialog(this) == DialogResult.OK) AddFolder(dialog.SelectedPath);
        }

        private void AddDropped(string[] entries)
        {
            foreach (string entry in entries)
            {
                // Anything that is not an existing directory goes through the extension filter in
                // AddPaths.
                if (Directory.Exists(entry)) AddFolder(entry); else AddPaths(new[] { entry });
            }
        }

        private void AddFolder(string folder)
        {
            // The scan covers all subfolders. Any exception, such as an unreadable subfolder,
            // stops the whole scan before anything from this folder is added and is only logged.
            try { AddPaths(Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories)); }
            catch (Exception ex) { Append("扫描失败: " + ex.Message); }
        }

        private void AddPaths(IEnumerable<string> candidates)
        {
            foreach (string candidate in candidates)
            {
                string ext = Path.GetExtension(candidate);
                // Only .psd and .psb in any letter case pass; a path with no extension fails both
                // tests and is skipped.
                if (!ext.Equals(".psd", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".psb", StringComparison.OrdinalIgnoreCase)) continue;
                string full = Path.GetFullPath(candidate);
                // Add returns false for a path already present, which keeps the list free of
                // duplicates.
                if (paths.Add(full)) files.Items.Add(full);
            }
            UpdateCount();
        }

        private void UpdateCount() { status.Text = "已选择 " + paths.Count + " 个文件"; }

        private void Append(string s)
        {
            // Callable from the worker thread: there it re-posts itself to the UI thread
            // asynchronously and returns at once.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Append), s); return; }
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + Environment.NewLine);
        }

        private async void StartClick(object sender, EventArgs e)
        {
            // A second click while a run is active acts as Cancel.
            if (cancellation != null) { cancellation.Cancel(); return; }
            if (paths.Count == 0) { MessageBox.Show(this, "请先选择 PSD/PSB 文件。", "提示"); return; }
            if (deepClean.Checked && MessageBox.Show(this, "深度模式会打开并重新保存嵌入式智能对象，耗时明显增加。\n外链、云端和无法确认类型的智能对象会跳过。\n\n是否继续？", "确认深度清理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            SetRunning(true);
            log.Clear();
            progress.Maximum = paths.Count;
            progress.Value = 0;
            runWatch.Restart();
            uiTimer.Start();
            UpdateTimeInfo(false);
            cancellation = new CancellationTokenSource();
            // Snapshot, so paths added by a drop during the run do not change the loop.
            var list = new List<string>(paths);
            // Progress uses 100 units per file, e.g. 3 files give a maximum of 300, and at least
            // 1.
            progress.Maximum = Math.Max(1, list.Count * 100);
            progress.Value = 0;
            int saved = 0, skipped = 0, failed = 0;
            long bytes = 0;
            try
            {
                // The engine is created, used and disposed entirely on the STA thread from
                // RunStaAsync. Exceptions from it surface at this await.
                await RunStaAsync(() =>
                {
                    // Shared between the loop and the progress callback so per-file percentages
                    // land inside the current file's 100-unit slot.
                    int activeFileIndex = 0;
                    using (var engine = new PhotoshopEngine(Append, deepClean.Checked, percent =>
                    {
                        int clampedPercent = Math.Max(0, Math.Min(100, percent));
                        // File index 1 of 3 at 40% gives 140; the cap keeps the value within 300.
                        int value = Math.Min(list.Count * 100, activeFileIndex * 100 + clampedPercent);
                        int fileNumber = activeFileIndex + 1;
                        BeginInvoke(new Action(() =>
                        {
                            progress.Value = Math.Min(progress.Maximum, value);
                            // Shows the raw percent reported, not the clamped one.
                            status.Text = string.Format("文件 {0}/{1}  当前文件深度进度 {2}%", fileNumber, list.Count, percent);
                        }));
                    }))
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            activeFileIndex = i;
                            // Checked only before each file, so cancelling lets the current file
                            // finish first.
                            cancellation.Token.ThrowIfCancellationRequested();
                            var result = engine.Process(list[i]);
                            if (result.State == ResultState.Saved) { saved++; bytes += result.BytesSaved; }
                            else if (result.State == ResultState.Skipped) skipped++;
                            else failed++;
                            int completedNow = i + 1;
                            // Copies taken so the queued UI update shows this iteration's counts,
                            // not values changed by later iterations.
                            int savedNow = saved, skippedNow = skipped, failedNow = failed;
                            BeginInvoke(new Action(() =>
                            {
                                // Snaps to the end of the finished file's slot, e.g. 200 after the
                                // second of three.
                                progress.Value = Math.Min(progress.Maximum, completedNow * 100);
                                status.Text = string.Format("{0}/{1}  成功 {2}  跳过 {3}  失败 {4}", completedNow, list.Count, savedNow, skippedNow, failedNow);
                            }));
                        }
                    }
                });
                // Runs after the worker thread has finished, so the totals are final.
                Append(string.Format("完成：成功 {0}，跳过 {1}，失败 {2}，共节省 {3}", saved, skipped, failed, FormatBytes(bytes)));
                MessageBox.Show(this, string.Format("处理完成\n成功：{0}\n跳过：{1}\n失败：{2}\n节省：{3}", saved, skipped, failed, FormatBytes(bytes)), "完成");
            }
            catch (OperationCanceledException) { Append("用户已取消。"); }
            catch (Exception ex) { Append("严重错误: " + ex.Message); MessageBox.Show(this, ex.Message, "处理失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally
            {
                // Always resets the run state, whatever the outcome, so the button starts a fresh
                // run next time.
                uiTimer.Stop();
                runWatch.Stop();
                UpdateTimeInfo(true);
                cancellation.Dispose();
                cancellation = null;
                SetRunning(false);
            }
        }

        private void SetRunning(bool value)
        {
            addFiles.Enabled = addFolder.Enabled = clear.Enabled = deepClean.Enabled = !value;
            start.Text = value ? "取消" : "开始处理";
        }

        private void UpdateTimeInfo(bool finished)
        {
            TimeSpan elapsed = runWatch.Elapsed;
            string remaining = "计算中";
            if (finished) remaining = "00:00:00";
            else if (progress.Maximum > 0 && progress.Value > 0)
            {
                // Linear estimate: 60 s elapsed at 100 of 300 gives 60 × 200 / 100 = 120 s left.
                double remainingSeconds = elapsed.TotalSeconds * (progress.Maximum - progress.Value) / progress.Value;
                if (remainingSeconds >= 0 && !double.IsInfinity(remainingSeconds) && !double.IsNaN(remainingSeconds))
                    remaining = FormatTime(TimeSpan.FromSeconds(remainingSeconds));
            }
            timeInfo.Text = "已用时间：" + FormatTime(elapsed) + "    预计剩余：" + remaining;
        }

        private static string FormatTime(TimeSpan t)
        {
            // Past a day "hh" would wrap, so total hours are printed instead, e.g. 26 h 5 min 3 s
            // gives "26:05:03".
            if (t.TotalHours >= 24) return ((int)t.TotalHours).ToString() + t.ToString(@"\:mm\:ss");
            return t.ToString(@"hh\:mm\:ss");
        }

        private static Task RunStaAsync(Action action)
        {
            // Bridges the thread to a Task: success or any exception, including
            // OperationCanceledException, reaches the awaiting caller. A background thread does
            // not keep the process alive after the window closes.
            var done = new TaskCompletionSource<bool>();
            var thread = new Thread(() =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return done.Task;
        }

        private static string FormatBytes(long n)
        {
            // Divides by 1024 up to GB, e.g. 1536 gives "1.5 KB"; larger sizes stay in GB.
            string[] u = { "B", "KB", "MB", "GB" }; double x = n; int i = 0;
            while (x >= 1024 && i < 3) { x /= 1024; i++; }
            return x.ToString("0.##") + " " + u[i];
        }
    }

    /// <summary>
    /// Outcome of one engine call; BytesSaved is counted toward the total only when State is Saved.
    /// </summary>
    internal sealed class ProcessResult
    {
        public ResultState State;
        public long BytesSaved;
    }
}
