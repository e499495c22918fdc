/*
 * Runs one uninstall stage for one of four products. With no marker argument, the supervising
 * parent relaunches this executable suspended, with no window and the marker argument, inside a
 * job object that kills it when the job handle closes. The parent then waits with a per-stage
 * timeout and relays the child's exit code and error text. In the child, RunOperation validates
 * the product and path and dispatches to a stage: probe/stop find and end processes tied to the
 * install root, the preflights check the installed tree, cleanup-legacy removes verified old root
 * files, and data, installation and registry remove leftovers. Error text passes from child to
 * parent through a file beside the executable; exit codes are 0 success, 10 processes found by
 * probe, 20 failure and 21 timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

internal static class UninstallHelper {
    /// <summary>
    /// Accepted product identifiers; both Supervise and RunOperation reject any third argument not
    /// in this list before doing work.
    /// </summary>
    private static readonly string[] Products = { "graphic-explorer", "image-resize", "psd-psb-safe-slim", "psd-layer-batch-export" };
    /// <summary>
    /// Root-level files from older packages that the combined product may remove. An entry passes
    /// if its content hash matches ExpectedHash; otherwise it must equal its Canonical counterpart,
    /// and with a null Canonical it is refused. A null ExpectedHash never matches, so such an entry
    /// can only pass through its counterpart.
    /// </summary>
    private static readonly LegacyInstallFile[] LegacyInstallFiles = {
        new LegacyInstallFile("鍥剧墖灏哄\uE1ED璋冩暣宸ュ叿.exe", "图片尺寸调整工具.exe", "F608DD053186396DD3D5E888AE4332B088ACAD529CBFE3D67DC5C19E3D4764A5", false),
        new LegacyInstallFile("PSD&PSB瀹夊叏鐦﹁韩宸ュ叿.exe", "PSD&PSB安全瘦身工具.exe", "77668CF1658C11EE149252154EAE7BB2D418E5F5E94CB0BDA7EB75AD455BB954", false),
        new LegacyInstallFile("PSD&PSB瀹夊叏瘦身工具.exe", "PSD&PSB安全瘦身工具.exe", null, true),
        new LegacyInstallFile("PSD鍥惧眰鎵归噺瀵煎嚭宸ュ叿.exe", "PSD图层批量导出工具.exe", "14EA740066E807247F56AE2D65F5A9490730ED55FC5116585E5B97F4A1A45BB3", false),
        new LegacyInstallFile("开发日志.md", null, "F3C0BA22EB0CDF2D46550D21ECB29710B4D4243E99345C5343C78D6FB476E6B5", false)
    };

    /// <summary>
    /// Alias is the file name looked up in the install root, Canonical the managed file it must
    /// equal, and RequirePsdIdentity adds a check of the counterpart's version resource.
    /// </summary>
    private sealed class LegacyInstallFile {
        public string Alias;
        public string Canonical;
        public string ExpectedHash;
        public bool RequirePsdIdentity;
        public LegacyInstallFile(string alias, string canonical, string expectedHash = null, bool requirePsdIdentity = false) {
            Alias = alias;
            Canonical = canonical;
            ExpectedHash = expectedHash;
            RequirePsdIdentity = requirePsdIdentity;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    /// <summary>
    /// Layout of the wide toolhelp process entry; size must be set before the first enumeration
    /// call, and exe carries only the file name, not the full path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Entry { public uint size, usage, pid; public IntPtr heap; public uint module, threads, parent; public int priority; public uint flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string exe; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(IntPtr h, ref Entry e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32NextW(IntPtr h, ref Entry e);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint rights, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(IntPtr h, uint flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool GetProcessTimes(IntPtr h, out long start, out long end, out long kernel, out long user);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(IntPtr h, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(IntPtr h, uint code);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    /// <summary>
    /// Layout of the delete-disposition record for SetFileInformationByHandle class 4; the flag
    /// marshals as a 4-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct FileDisposition { [MarshalAs(UnmanagedType.Bool)] public bool DeleteFile; }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int type, ref FileDisposition info, uint size);
    /// <summary>
    /// The next three structs build the extended job limit record passed with class 9; field order
    /// and widths must match the native layout or SetInformationJobObject fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BasicJobLimits { public long processTime, jobTime; public uint flags; public UIntPtr minimumWorkingSet, maximumWorkingSet; public uint activeProcesses; public UIntPtr affinity; public uint priority, scheduling; }
    [StructLayout(LayoutKind.Sequential)] private struct JobIo { public ulong readOperations, writeOperations, otherOperations, readBytes, writeBytes, otherBytes; }
    [StructLayout(LayoutKind.Sequential)] private struct ExtendedJobLimits { public BasicJobLimits basic; public JobIo io; public UIntPtr processMemory, jobMemory, peakProcessMemory, peakJobMemory; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateJobObjectW(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int type, ref ExtendedJobLimits info, uint size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateJobObject(IntPtr job, uint code);
    /// <summary>
    /// Only size is filled in; every other field stays zero so the child gets default startup
    /// settings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct StartupInfo { public uint size; public IntPtr reserved, desktop, title; public uint x, y, xSize, ySize, xChars, yChars, fill, flags; public ushort show, reservedSize; public IntPtr reservedBytes, input, output, error; }
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInformation { public IntPtr process, thread; public uint processId, threadId; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string application, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(IntPtr thread);

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr state);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr state);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool PostMessageW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Posts message 16 (WM_CLOSE) to every top-level window whose owning process is pid and
    /// reports whether any post succeeded. It does not wait for the process to react.
    /// </summary>
    private static bool RequestGracefulClose(uint pid) {
        bool posted = false;
        EnumWindows(delegate(IntPtr window, IntPtr state) {
            uint owner;
            if (GetWindowThreadProcessId(window, out owner) != 0 && owner == pid && PostMessageW(window, 16, IntPtr.Zero, IntPtr.Zero)) posted = true;
            return true;
        }, IntPtr.Zero);
        return posted;
    }
    /// <summary>
    /// Status 0 means the handle is signaled, so the process has exited. Otherwise it may still run
    /// unless the exit code was read and differs from 259 (STILL_ACTIVE). Example: status 0x102
    /// with code 259 gives true; status 0x102 with a known code of 1 gives false; a failed
    /// exit-code read counts as running.
    /// </summary>
    private static bool ProcessMayStillRun(uint waitStatus, bool exitCodeKnown, uint exitCode) {
        return waitStatus != 0 && (!exitCodeKnown || exitCode == 259);
    }
    /// <summary>
    /// Polls with a zero timeout, so it never blocks.
    /// </summary>
    private static bool IsStillRunning(IntPtr handle) {
        uint code;
        return ProcessMayStillRun(WaitForSingleObject(handle, 0), GetExitCodeProcess(handle, out code), code);
    }
    /// <summary>
    /// The wait is clamped to what remains of the shared 20 s budget. Example: with 15,500 ms
    /// elapsed and 8000 requested it waits 4500 ms; once the budget is spent it waits 0 and only
    /// rechecks.
    /// </summary>
    private static bool WaitForShutdown(IntPtr handle, int milliseconds, Stopwatch deadline) {
        if (!IsStillRunning(handle)) return true;
        int wait = Math.Max(0, Math.Min(milliseconds, 20000 - (int)deadline.ElapsedMilliseconds));
        WaitForSingleObject(handle, (uint)wait);
        return !IsStillRunning(handle);
    }
    /// <summary>
    /// Products other than the two named ones map to the last worker name; graphic-explorer also
    /// lands there, so callers exclude it before using the result.
    /// </summary>
    private static string Worker(string product) {
        return product == "image-resize" ? "ImageSizeTool.exe" : product == "psd-psb-safe-slim" ? "PsdSlimWorker.exe" : "PsdLayerExporterWorker.exe";
    }
    /// <summary>
    /// Stripping the trailing separator lets Within append a single backslash to build the prefix.
    /// </summary>
    private static string Full(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
    /// <summary>
    /// Strict descendant test: the root itself is not within itself, and the appended backslash
    /// stops a sibling such as "C:\App2" from matching root "C:\App".
    /// </summary>
    private static bool Within(string p, string root) { string f = Full(p), r = Full(root); return f.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Refuses relative paths and bare drive roots, then walks every existing ancestor up to the
    /// drive and refuses any junction or symbolic link along the way, so later deletes cannot be
    /// redirected.
    /// </summary>
    private static void SafePath(string path) {
        string full = Full(path);
        if (full.Length <= Path.GetPathRoot(full).Length || !Path.IsPathRooted(path)) throw new IOException("Unsafe path: " + path);
        for (DirectoryInfo d = new DirectoryInfo(full); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point refused: " + d.FullName);
    }
    /// <summary>
    /// True only when image is this product's worker executable under a components folder, in
    /// either of two folder layouts, below local app data, roaming app data or the temp folder.
    /// </summary>
    private static bool SharedWorker(string image, string product) {
        if (product == "graphic-explorer" || !string.Equals(Path.GetFileName(image), Worker(product), StringComparison.OrdinalIgnoreCase)) return false;
        foreach (string b in new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.GetTempPath() }) {
            string a = Path.Combine(b, "GraphicExplorer", "GraphicExplorer", "components"), r = Path.Combine(b, "GraphicExplorer", "components");
            if (Within(image, a) || Within(image, r)) return true;
        }
        return false;
    }
    /// <summary>
    /// A live process with an open handle; pid plus creation time (Start, a FILETIME) identifies
    /// it, since a pid alone may be reused. Dispose can be called repeatedly.
    /// </summary>
    private sealed class Running : IDisposable {
        public uint Id, Parent; public long Start; public IntPtr Handle; public string Image;
        public void Dispose() { if (Handle != IntPtr.Zero) CloseHandle(Handle); Handle = IntPtr.Zero; }
    }
    /// <summary>
    /// Takes a process snapshot and decides which processes belong to the install. Ownership starts
    /// with images inside root, excluding uninstaller files and this helper, then adds shared
    /// workers, children of processes seen in earlier polls, and descendants of owned processes.
    /// Handles of owned processes stay open and pass to the caller; all others are closed here.
    /// </summary>
    private static List<Running> Targets(string root, string product, List<Running> earlier) {
        List<Running> all = new List<Running>();
        // Flag 2 snapshots processes only; -1 is the invalid-handle result.
        IntPtr h = CreateToolhelp32Snapshot(2, 0);
        if (h == new IntPtr(-1)) throw new IOException("Cannot enumerate processes");
        try {
            Entry e = new Entry { size = (uint)Marshal.SizeOf(typeof(Entry)) };
            if (Process32FirstW(h, ref e)) do {
                // The isolated child never targets itself.
                if (e.pid == (uint)Process.GetCurrentProcess().Id) continue;
                // 0x101000 asks for limited query plus synchronize rights, enough to read the
                // image path and times and to wait on the handle.
                IntPtr p = OpenProcess(0x101000, false, e.pid);
                // An inaccessible process is skipped, unless its file name is one of this
                // application's executables; then ownership cannot be ruled out, so the stage
                // fails instead of reporting success.
                if (p == IntPtr.Zero) { if (new[]{"GraphicExplorer.exe", "图片尺寸调整工具.exe", "PSD&PSB安全瘦身工具.exe", "PSD图层批量导出工具.exe", "ImageSizeTool.exe", "PsdSlimWorker.exe", "PsdLayerExporterWorker.exe"}.Contains(e.exe, StringComparer.OrdinalIgnoreCase)) throw new IOException("Cannot inspect running application " + e.exe); continue; }
                // 32768 characters covers long paths; size is the buffer length in and the written
                // length out.
                StringBuilder name = new StringBuilder(32768);
                int size = name.Capacity;
                // A process whose image path or times cannot be read is dropped and its handle
                // closed.
                if (!QueryFullProcessImageNameW(p, 0, name, ref size) || !GetProcessTimes(p, out long start, out long ex, out long kernel, out long user)) { CloseHandle(p); continue; }
                if (!IsStillRunning(p)) { CloseHandle(p); continue; }
                all.Add(new Running { Id = e.pid, Parent = e.parent, Start = start, Handle = p, Image = name.ToString() });
            } while (Process32NextW(h, ref e));
            HashSet<uint> owned = new HashSet<uint>(all.Where(p => Within(p.Image, root) && !Path.GetFileName(p.Image).StartsWith("unins", StringComparison.OrdinalIgnoreCase) && !string.Equals(Path.GetFileName(p.Image), "UninstallHelper.exe", StringComparison.OrdinalIgnoreCase)).Select(p => p.Id));
            // A parent counts only if it started no later than the worker; a later start means the
            // pid was reused. A worker with no such live parent, or with an owned parent, is
            // owned; one started by some other live process is not.
            foreach (Running worker in all.Where(p => SharedWorker(p.Image, product))) { Running parent = all.FirstOrDefault(a => a.Id == worker.Parent && a.Start <= worker.Start); if (parent == null || owned.Contains(parent.Id)) owned.Add(worker.Id); }
            // A zero parent PID or a reused parent PID is not ownership evidence. Use the
            // uninstaller's real process tree from the earlier probe/stop polls to recover
            // helpers that briefly survived their parent.
            foreach (Running p in all) {
                // Handles from earlier polls are still open, so their times stay readable after
                // exit. The child must have started within the parent's lifetime, where an exit
                // time of zero means it still runs; console host processes are not claimed.
                foreach (Running previous in earlier.Where(a => a.Id == p.Parent)) {
                    long created, exited, kernelTime, userTime;
                    if (GetProcessTimes(previous.Handle, out created, out exited, out kernelTime, out userTime) && p.Start >= previous.Start && (exited == 0 || p.Start <= exited) && !string.Equals(p.Image, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "conhost.exe"), StringComparison.OrdinalIgnoreCase)) {
                        owned.Add(p.Id);
                    }
                }
            }
            // Repeats until a full pass adds nothing, so chains of any depth are covered. Example:
            // A owned, B child of A, C child of B; if C comes before B in the list, the first pass
            // adds only B and the second adds C.
            bool changed;
            do {
                changed = false;
                foreach (Running p in all) {
                    if (owned.Contains(p.Id) || !owned.Contains(p.Parent) || string.Equals(p.Image, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "conhost.exe"), StringComparison.OrdinalIgnoreCase)) continue;
                    // First cannot fail here, since every owned id was taken from a process in
                    // all.
                    Running parent = all.First(a => a.Id == p.Parent);
                    if (parent.Start <= p.Start) { owned.Add(p.Id); changed = true; }
                }
            } while (changed);
            // The caller owns the handles in result and must dispose them.
            List<Running> result = all.Where(p => owned.Contains(p.Id)).ToList();
            foreach (Running candidate in all.Where(p => !owned.Contains(p.Id))) candidate.Dispose();
            return result;
        } catch {
            // On any failure every handle opened so far is closed before rethrowing.
            foreach (Running p in all) p.Dispose();
            throw;
        } finally { CloseHandle(h); }
    }
    /// <summary>
    /// Polls up to eight times within 20 s. Probe returns 10 if any owned process runs, else 0.
    /// Stop ends each snapshot and polls again until one is empty (returns 0); eight non-empty
    /// rounds end in an exception. known keeps every handle open across polls for Targets'
    /// earlier-parent check and is released at the end.
    /// </summary>
    private static int Processes(string command, string root, string product) {
        List<Running> known = new List<Running>();
        Stopwatch deadline = Stopwatch.StartNew();
        try {
            for (int i = 0; i < 8; i++) {
                if (deadline.ElapsedMilliseconds >= 20000) throw new IOException("Windows has not finished stopping this application. Restart Windows, then retry uninstall. No successful cleanup is being reported.");
                List<Running> found = Targets(root, product, known);
                known.AddRange(found);
                // Probe only reports; it never stops anything.
                if (command == "probe") return found.Count == 0 ? 0 : 10;
                if (found.Count == 0) return 0;
                // The worker may spawn helpers while it is being stopped. Stop the complete
                // product-owned snapshot in one pass.
                foreach (Running p in found.OrderBy(item => item.Start)) {
                    // 0x101001 adds terminate rights. If the reopen fails but the handle from the
                    // snapshot still shows the process running, the stage fails; if it has already
                    // exited it is skipped.
                    IntPtr s = OpenProcess(0x101001, false, p.Id);
                    if (s == IntPtr.Zero) { if (IsStillRunning(p.Handle)) throw new IOException("Cannot open process " + p.Id + " (" + Marshal.GetLastWin32Error() + "): " + p.Image); continue; }
                    try {
                        long created, exited, kernelTime, userTime;
                        // A different creation time means the pid now belongs to another process,
                        // which is left alone.
                        if (!GetProcessTimes(s, out created, out exited, out kernelTime, out userTime) || created != p.Start) continue;
                        if (IsStillRunning(s)) {
                            bool sent = RequestGracefulClose(p.Id);
                            // Fallback close through the main window, only if the process with
                            // that pid still has the recorded start time; any failure here is
                            // ignored and leads to forced termination.
                            if (!sent) try { Process match = Process.GetProcessById((int)p.Id); try { if (match.StartTime.ToFileTime() == p.Start) sent = match.CloseMainWindow(); } finally { match.Dispose(); } } catch {}
                            if (sent) WaitForShutdown(s, 8000, deadline);
                        }
                        // The error code is captured before the 1 s grace wait so the wait cannot
                        // overwrite it; a process that still exits during that second is accepted.
                        if (IsStillRunning(s) && !TerminateProcess(s, 0)) {
                            int error = Marshal.GetLastWin32Error();
                            if (!WaitForShutdown(s, 1000, deadline)) throw new IOException("Windows cannot finish stopping process " + p.Id + " (" + error + "): " + p.Image + ". Restart Windows, then retry uninstall; repeatedly forcing this PID will not clear a driver-held process.");
                        }
                        // Every process, closed or killed, must be fully gone before the next one
                        // is handled.
                        if (!WaitForShutdown(s, 10000, deadline)) throw new IOException("Process did not finish exiting " + p.Id + ". Restart Windows, then retry uninstall.");
                    } finally { CloseHandle(s); }
                }
            }
            // Eight non-empty rounds mean processes kept reappearing.
            throw new IOException("Application restarted during uninstall");
        } finally {
            foreach (Running p in known) p.Dispose();
        }
    }
    /// <summary>
    /// Checks root with SafePath, then refuses any reparse point anywhere below it without
    /// following one; a missing root passes.
    /// </summary>
    private static void CheckTree(string root) {
        SafePath(root);
        if (!Directory.Exists(root)) return;
        foreach (string item in Directory.GetFileSystemEntries(root)) {
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point refused: " + item);
            if (Directory.Exists(item)) CheckTree(item);
        }
    }
    /// <summary>
    /// Checks the whole subtree before deleting anything, and each recursive call checks again.
    /// Attributes are reset so read-only files can be deleted. A missing root is a no-op.
    /// </summary>
    private static void DeleteTree(string root) {
        CheckTree(root);
        if (!Directory.Exists(root)) return;
        foreach (string f in Directory.GetFiles(root)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
        foreach (string d in Directory.GetDirectories(root)) DeleteTree(d);
        Directory.Delete(root);
    }
    /// <summary>
    /// Deletes empty folders from path upward and stops at the first non-empty one, at a missing
    /// one, or at root, which is never within itself and so is kept.
    /// </summary>
    private static void TrimEmpty(string path, string root) {
        while (Within(path, root) && Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) { Directory.Delete(path); path = Path.GetDirectoryName(path); }
    }
    /// <summary>
    /// Rewrites the settings INI without this product's keys. A line starting with "[" sets the
    /// current section; the key is the text before the first "=", and lines without one are kept.
    /// Example: for psd-psb-safe-slim the tool prefix is "psd-slim", so "psd-slim\lastDir=x" under
    /// [standaloneTools] goes, as does "activationToken\psd-psb-safe-slim=y" under [licensing].
    /// Output is UTF-8 without a byte order mark.
    /// </summary>
    private static void RemoveProductSettings(string root, string product) {
        string p = Path.Combine(root, "GraphicExplorer.ini");
        if (!File.Exists(p)) return;
        string section = "";
        List<string> keep = new List<string>();
        string tool = product == "psd-psb-safe-slim" ? "psd-slim" : product == "psd-layer-batch-export" ? "layer-export" : product;
        foreach (string raw in File.ReadAllLines(p, Encoding.UTF8)) {
            if (raw.StartsWith("[")) section = raw.Trim(); int split = raw.IndexOf('='); string key = split < 0 ? "" : raw.Substring(0, split);
            bool remove = section == "[standaloneTools]" && key.StartsWith(tool + "\\", StringComparison.Ordinal);
            // Matches the exact key name\product or anything below name\product\, so a longer
            // product id sharing the same prefix is not removed.
            if (section == "[licensing]") foreach (string name in new[] { "activationToken", "softwareSession", "softwareAccount", "pendingPurchase", "renewalPrompted", "startupChoiceShown" }) remove |= key == name + "\\" + product || key.StartsWith(name + "\\" + product + "\\", StringComparison.Ordinal);
            if (!remove) keep.Add(raw);
        }
        File.WriteAllLines(p, keep, new UTF8Encoding(false));
    }
    /// <summary>
    /// Expects eight arguments: stage, install root, product, keep or delete, last or shared, and
    /// three data roots. keep copies the install logs into the first data root and deletes nothing.
    /// delete cleans temp files, then removes all three roots for last, or, for shared, only this
    /// product's settings and worker copies.
    /// </summary>
    private static void Data(string[] args) {
        if (args.Length != 8 || (args[3] != "keep" && args[3] != "delete") || (args[4] != "last" && args[4] != "shared")) throw new ArgumentException("Invalid cleanup policy");
        string[] dirs = args.Skip(5).Select(Full).ToArray();
        // Every data root must end in the expected folder name and may not contain, lie inside or
        // equal the install root, so deleting it cannot touch the installation.
        foreach (string r in dirs) { if (!string.Equals(Path.GetFileName(r), "GraphicExplorer", StringComparison.OrdinalIgnoreCase) || Within(args[1], r) || Within(r, args[1]) || Full(args[1]) == r) throw new IOException("Unsafe data root " + r); CheckTree(r); }
        if (args[3] == "keep") {
            string logs = Path.Combine(args[1], "logs");
            if (Directory.Exists(logs)) {
                CheckTree(logs);
                // A UTC timestamp down to milliseconds gives each run its own folder; File.Copy
                // does not overwrite, so a collision throws.
                string destination = Path.Combine(dirs[0], "uninstall-logs", args[2], DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
                SafePath(destination);
                foreach (string source in Directory.GetFiles(logs, "*", SearchOption.AllDirectories)) { string item = Path.Combine(destination, source.Substring(logs.Length + 1)); Directory.CreateDirectory(Path.GetDirectoryName(item)); File.Copy(source, item); }
            }
            return;
        }
        // The parent of the third data root is taken as the temporary folder to clean.
        CleanTemporaryFiles(Path.GetDirectoryName(dirs[2]), args[2], args[4] == "last");
        if (args[4] == "last") { foreach (string d in dirs) DeleteTree(d); return; }
        foreach (string d in dirs) {
            RemoveProductSettings(d, args[2]);
            // The combined product has no standalone worker, so only its settings are removed in
            // shared mode.
            if (!Directory.Exists(d) || args[2] == "graphic-explorer") continue;
            string worker = Worker(args[2]);
            foreach (string f in Directory.GetFiles(d, worker, SearchOption.AllDirectories)) {
                // Only copies under a components or single-file-tools folder are deleted; other
                // files with the same name stay.
                if (f.IndexOf("\\components\\", StringComparison.OrdinalIgnoreCase) < 0 && f.IndexOf("\\single-file-tools\\", StringComparison.OrdinalIgnoreCase) < 0) continue;
                File.Delete(f); TrimEmpty(Path.GetDirectoryName(f), d);
            }
        }
    }
    /// <summary>
    /// Removes the per-user inbox folder and JSON files of each tool: all three tools when last is
    /// set, else only this product's tool, with the same id mapping as the settings cleanup.
    /// Example: graphic-explorer in shared mode uses the prefix "-graphic-explorer-". Reparse
    /// points abort the cleanup.
    /// </summary>
    private static void CleanTemporaryFiles(string temp, string product, bool last) {
        SafePath(temp);
        if (!Directory.Exists(temp)) return;
        string[] tools = last ? new[] { "image-resize", "psd-slim", "layer-export" } : new[] { product == "psd-psb-safe-slim" ? "psd-slim" : product == "psd-layer-batch-export" ? "layer-export" : product };
        foreach (string tool in tools) {
            // The inbox name embeds the lower-cased Windows user name, so other users' inboxes in
            // a shared temp folder are left alone.
            string inbox = Path.Combine(temp, "GraphicExplorer-" + tool + "-" + Environment.UserName.ToLowerInvariant() + "-inbox");
            DeleteTree(inbox);
            foreach (string file in Directory.GetFiles(temp, "GraphicExplorer-" + tool + "-*.json")) {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point refused: " + file);
                File.Delete(file);
            }
        }
        // The PSB and video temp patterns are shared by all products, so they are removed only on
        // the last uninstall.
        if (last) foreach (string pattern in new[] { "graphicexplorer-psb-*", "graphicexplorer-video-*" }) foreach (string file in Directory.GetFiles(temp, pattern)) {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point refused: " + file);
            File.Delete(file);
        }
    }
    /// <summary>
    /// Clears empty folders, deletes the logs and components subtrees, then requires that only
    /// top-level unins*.exe, .dat or .msg files remain, else it throws; the root goes only when
    /// nothing is left. The first sweep may delete an empty root, which is why existence is checked
    /// next. A root vanishing midway is not an error.
    /// </summary>
    private static void Installation(string root, string product) {
        try {
        RemoveEmptyDirectories(root);
        if (!Directory.Exists(root)) return;
        foreach (string name in new[] { "logs", "components" }) DeleteTree(Path.Combine(root, name));
        RemoveEmptyDirectories(root);
        foreach (string item in Directory.GetFileSystemEntries(root)) {
            string name = Path.GetFileName(item);
            if (!name.StartsWith("unins", StringComparison.OrdinalIgnoreCase) || !File.Exists(item) || (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".msg", StringComparison.OrdinalIgnoreCase))) throw new IOException("Installation still contains files: " + item);
        }
        if (Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
        } catch (DirectoryNotFoundException) { if (Directory.Exists(root)) throw; }
    }
    /// <summary>
    /// Opens every executable and DLL for exclusive read-write; an IOException shows something
    /// still holds it. Uninstaller files are skipped.
    /// </summary>
    private static void UpgradePreflight(string root) {
        CheckTree(root);
        if (!Directory.Exists(root)) return;
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
            string name = Path.GetFileName(file);
            if (name.StartsWith("unins", StringComparison.OrdinalIgnoreCase)) continue;
            string extension = Path.GetExtension(file);
            if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase)) using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }
    }
    /// <summary>
    /// Every file must be in the manifest, a generated icon, a top-level uninstaller file or a
    /// verified legacy file; anything else must be moved by the user first. Each file checked,
    /// except the uninstaller files, is then opened with no sharing to prove it is not in use.
    /// </summary>
    private static void Preflight(string root, string product) {
        CheckTree(root);
        if (!Directory.Exists(root)) return;
        string manifest = Path.Combine(root, "UninstallFiles.txt");
        if (!File.Exists(manifest)) throw new IOException("Installed file manifest missing");
        HashSet<string> managed = new HashSet<string>(File.ReadAllLines(manifest, Encoding.UTF8), StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
            // root must carry no trailing separator for this substring to be correct; callers pass
            // it through Full.
            string relative = file.Substring(root.Length + 1), name = Path.GetFileName(relative);
            // Log and component files are removed wholesale later, so they only need to be
            // unlocked.
            if (relative.StartsWith("logs\\", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("components\\", StringComparison.OrdinalIgnoreCase)) { using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) { } continue; }
            if (relative.IndexOf('\\') < 0 && name.StartsWith("unins", StringComparison.OrdinalIgnoreCase) && new[]{".exe", ".dat", ".msg"}.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)) continue;
            // Current release installers place versioned per-product icon aliases in the
            // installation root.
            bool generatedIcon = relative.IndexOf('\\') < 0 && Regex.IsMatch(name, @"^(graphic-explorer|image-resize-tool|psd-slim-tool|layer-export-tool)-v[0-9]+\.[0-9]+\.ico$", RegexOptions.IgnoreCase);
            // Legacy aliases count only for the combined product and only at the top level; they
            // need not be in the manifest.
            LegacyInstallFile legacy = product == "graphic-explorer" && relative.IndexOf('\\') < 0 ? LegacyInstallFiles.FirstOrDefault(pair => string.Equals(pair.Alias, relative, StringComparison.OrdinalIgnoreCase)) : null;
            if (legacy != null) using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read)) ValidateLegacyFile(root, managed, legacy, stream);
            else if (!managed.Contains(relative) && !generatedIcon) throw new IOException("Unknown user file must be moved before uninstall: " + file);
            using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) { }
        }
    }
    /// <summary>
    /// Uppercase hex without dashes; callers compare ignoring case.
    /// </summary>
    private static string Sha256(Stream stream) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
    /// <summary>
    /// Accepts the alias file if its hash matches the expected value. Otherwise it must have a
    /// canonical counterpart listed in the manifest and present on disk, with equal length and
    /// hash. With RequirePsdIdentity the counterpart's version resource must also show the expected
    /// original file name, product and company, compared exactly.
    /// </summary>
    private static void ValidateLegacyFile(string root, HashSet<string> managed, LegacyInstallFile pair, Stream alias) {
        string path = Path.Combine(root, pair.Alias), hash = Sha256(alias);
        if (string.Equals(hash, pair.ExpectedHash, StringComparison.OrdinalIgnoreCase)) return;
        if (pair.Canonical == null) throw new IOException("Historical package file was modified; preserve it: " + path);
        string canonical = Path.Combine(root, pair.Canonical);
        if (!managed.Contains(pair.Canonical) || !File.Exists(canonical)) throw new IOException("Legacy file has no managed counterpart: " + path);
        using (FileStream current = File.Open(canonical, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (current.Length != alias.Length || !string.Equals(Sha256(current), hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Legacy file differs from its managed counterpart: " + path);
            if (pair.RequirePsdIdentity) {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(canonical);
                if (!string.Equals(info.OriginalFilename, "psd-slim.exe", StringComparison.OrdinalIgnoreCase) || !string.Equals(info.ProductName, "Graphic Explorer", StringComparison.Ordinal) || !string.Equals(info.CompanyName, "Graphic Explorer", StringComparison.Ordinal)) throw new IOException("Legacy PSD file has no verified tool identity: " + path);
            }
        }
    }
    /// <summary>
    /// Runs the full preflight first, so any unknown or locked file aborts before a deletion. Each
    /// legacy file is opened for read plus delete (0x80010000) with read-only sharing (1) on
    /// open-existing (3); it is validated through that handle and then marked delete-on-close. The
    /// bytes hashed are thus the file removed, and no writer can change it in between.
    /// </summary>
    private static void CleanupLegacyFiles(string root, string product) {
        Preflight(root, product);
        if (!Directory.Exists(root)) return;
        // Only the unified Graphic Explorer installer owns these historical root files.
        if (product != "graphic-explorer") return;
        HashSet<string> managed = new HashSet<string>(File.ReadAllLines(Path.Combine(root, "UninstallFiles.txt"), Encoding.UTF8), StringComparer.OrdinalIgnoreCase);
        foreach (LegacyInstallFile pair in LegacyInstallFiles) {
            string path = Path.Combine(root, pair.Alias);
            if (!File.Exists(path)) continue;
            using (SafeFileHandle handle = CreateFileW(path, 0x80010000, 1, IntPtr.Zero, 3, 0, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new IOException("Cannot lock legacy file: " + path + " (" + Marshal.GetLastWin32Error() + ")");
                using (FileStream locked = new FileStream(handle, FileAccess.Read)) {
                    ValidateLegacyFile(root, managed, pair, locked);
                    FileDisposition disposition = new FileDisposition { DeleteFile = true };
                    if (!SetFileInformationByHandle(handle, 4, ref disposition, (uint)Marshal.SizeOf(typeof(FileDisposition)))) throw new IOException("Cannot remove verified legacy file: " + path + " (" + Marshal.GetLastWin32Error() + ")");
                }
            }
        }
    }
    /// <summary>
    /// Removes the per-user autostart value only if it points, after trimming quotes, at this
    /// root's main executable. deleteLast also removes the settings subtree and then the parent
    /// vendor key, but only if that key holds no subkeys or values.
    /// </summary>
    private static void RegistryData(string root, bool deleteLast) {
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
            string value = run == null ? null : run.GetValue("GraphicExplorer") as string;
            if (value != null && value.Trim('"') == Path.Combine(root, "GraphicExplorer.exe")) run.DeleteValue("GraphicExplorer", false);
        }
        if (deleteLast) { Registry.CurrentUser.DeleteSubKeyTree(@"Software\GraphicExplorer\GraphicExplorer", false); using (RegistryKey vendor = Registry.CurrentUser.OpenSubKey(@"Software\GraphicExplorer")) if (vendor != null && vendor.SubKeyCount == 0 && vendor.ValueCount == 0) Registry.CurrentUser.DeleteSubKey(@"Software\GraphicExplorer", false); }
    }
    /// <summary>
    /// Post-order: children are cleared first, so a folder holding only empty folders is removed
    /// too. Files are never deleted.
    /// </summary>
    private static void RemoveEmptyDirectories(string root) {
        if (!Directory.Exists(root)) return;
        foreach (string child in Directory.GetDirectories(root)) RemoveEmptyDirectories(child);
        if (Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
    }
    /// <summary>
    /// Child-side dispatcher. Failures become exit code 20 and their message goes to stderr and to
    /// the error file the parent reads.
    /// </summary>
    private static int RunOperation(string[] args) {
        try {
            if (args.Length < 3 || !Products.Contains(args[2])) throw new ArgumentException("Invalid product");
            // Every stage, including registry, first rejects relative, drive-root or
            // reparse-routed paths.
            SafePath(args[1]);
            if (args[0] == "probe" || args[0] == "stop") return Processes(args[0], args[1], args[2]);
            if (args[0] == "data") Data(args);
            else if (args[0] == "upgrade-preflight") UpgradePreflight(Full(args[1]));
            else if (args[0] == "preflight") Preflight(Full(args[1]), args[2]);
            else if (args[0] == "cleanup-legacy") CleanupLegacyFiles(Full(args[1]), args[2]);
            else if (args[0] == "installation") {
                    // A missing installation counts as success, including when the folder
                    // disappears while being removed.
                    if (Directory.Exists(args[1])) try { CheckTree(args[1]); Installation(args[1], args[2]); RemoveEmptyDirectories(args[1]); } catch (DirectoryNotFoundException) { if (!Directory.Exists(args[1])) return 0; throw; } catch (FileNotFoundException) { if (!Directory.Exists(args[1])) return 0; throw; }
            }
            else if (args[0] == "registry") RegistryData(args[1], args.Length == 4 && args[3] == "delete-last");
            else throw new ArgumentException("Unknown operation");
            return 0;
        } catch (Exception e) { Console.Error.WriteLine(e.Message); try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UninstallHelper-error.txt"), e.Message, new UTF8Encoding(false)); } catch {} return 20; }
    }
    /// <summary>
    /// Quotes an argument by the usual Windows command-line rules: backslashes are literal unless
    /// followed by a quote, where they are doubled and the quote escaped. Example: a\"b becomes
    /// "a\\\"b", and C:\dir\ becomes "C:\dir\\" so the closing quote is not escaped.
    /// </summary>
    private static string QuoteArgument(string argument) {
        StringBuilder quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in argument) {
            if (c == '\\') { slashes++; continue; }
            if (c == '"') { quoted.Append('\\', slashes * 2 + 1); quoted.Append(c); }
            else { quoted.Append('\\', slashes); quoted.Append(c); }
            slashes = 0;
        }
        quoted.Append('\\', slashes * 2);
        return quoted.Append('"').ToString();
    }
    private static void WriteError(string message) { Console.Error.WriteLine(message); try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UninstallHelper-error.txt"), message, new UTF8Encoding(false)); } catch { } }
    /// <summary>
    /// Per-stage timeouts: probe 15 s, stop 30 s, others 60 s. The child is assigned to the job
    /// before it is resumed, so it never runs outside it. A timeout kills the job and returns 21;
    /// otherwise the child's exit code is returned and, when nonzero, its error text is copied to
    /// stderr.
    /// </summary>
    private static int Supervise(string[] args) {
        IntPtr job = IntPtr.Zero; ProcessInformation pi = new ProcessInformation();
        try {
            if (args.Length < 3 || !Products.Contains(args[2])) throw new ArgumentException("Invalid product");
            int timeout = args[0] == "probe" ? 15000 : args[0] == "stop" ? 30000 : 60000;
            // A message left by an earlier run is cleared, so only this stage's error is relayed.
            try { File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UninstallHelper-error.txt")); } catch {}
            string self = Assembly.GetExecutingAssembly().Location;
            StringBuilder command = new StringBuilder(QuoteArgument(self) + " --isolated-worker");
            foreach (string s in args) command.Append(" " + QuoteArgument(s));
            job = CreateJobObjectW(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new IOException("Cannot create cleanup job: " + Marshal.GetLastWin32Error());
            // Flag 0x2000 kills every process in the job when its last handle closes, so the child
            // cannot outlive this supervisor.
            ExtendedJobLimits limits = new ExtendedJobLimits(); limits.basic.flags = 0x2000;
            if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedJobLimits)))) throw new IOException("Cannot protect cleanup worker: " + Marshal.GetLastWin32Error());
            StartupInfo startup = new StartupInfo { size = (uint)Marshal.SizeOf(typeof(StartupInfo)) };
            // 0x08000000 runs without a console window; 0x4 starts the child suspended until it is
            // in the job.
            if (!CreateProcessW(self, command, IntPtr.Zero, IntPtr.Zero, false, 0x08000000 | 0x00000004, IntPtr.Zero, null, ref startup, out pi)) throw new IOException("Cannot start cleanup worker: " + Marshal.GetLastWin32Error());
            // The child is still suspended here, so terminating it ensures it never runs
            // unconfined.
            if (!AssignProcessToJobObject(job, pi.process)) { TerminateProcess(pi.process, 20); throw new IOException("Cannot isolate cleanup worker: " + Marshal.GetLastWin32Error()); }
            // ResumeThread signals failure with (DWORD)-1.
            if (ResumeThread(pi.thread) == uint.MaxValue) throw new IOException("Cannot resume cleanup worker: " + Marshal.GetLastWin32Error());
            uint wait = WaitForSingleObject(pi.process, (uint)timeout);
            // 0x102 is WAIT_TIMEOUT.
            if (wait == 0x102) {
                TerminateJobObject(job, 21);
                WriteError("Uninstall stage '" + args[0] + "' timed out after " + timeout + " ms. The isolated task was stopped; cleanup is not complete. If Windows still holds the application, restart Windows and retry uninstall.");
                return 21;
            }
            if (wait != 0 || !GetExitCodeProcess(pi.process, out uint code)) throw new IOException("Cannot read cleanup result: " + Marshal.GetLastWin32Error());
            if (code != 0) try { Console.Error.WriteLine(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UninstallHelper-error.txt"), Encoding.UTF8)); } catch {}
            return (int)code;
        } catch (Exception e) { WriteError(e.Message); return 20; }
        finally { if (job != IntPtr.Zero) CloseHandle(job); if (pi.thread != IntPtr.Zero) CloseHandle(pi.thread); if (pi.process != IntPtr.Zero) CloseHandle(pi.process); }
    }
    /// <summary>
    /// The marker argument selects child mode and is stripped, so RunOperation sees the same
    /// arguments the supervisor received.
    /// </summary>
    private static int Main(string[] args) { return args.Length > 0 && args[0] == "--isolated-worker" ? RunOperation(args.Skip(1).ToArray()) : Supervise(args); }
}
