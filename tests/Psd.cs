/*
 * Builds the minimal PSD or PSB files that the tests need, byte by byte and big-endian. The XMP
 * resource is the only part of real size. Also runs the command-line tool with a timeout. The
 * stubs folder is found once by walking up from the test output folder. Test parallelization is
 * turned off for the assembly because tests change the process-wide current directory and shared
 * registry keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Writes small flat PSD/PSB files and runs PsdSlimmer.exe from the repository's stubs/ folder.</summary>
internal static class Psd
{
    /// <summary>
    /// This is computed once, at type initialization. If the folder is missing, every use of Psd
    /// fails with a TypeInitializationException.
    /// </summary>
    public static readonly string Stubs = FindStubs();

    private static string FindStubs()
    {
        // The walk goes up one parent at a time until GetDirectoryName returns null at the drive
        // root.
        for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(Path.Combine(dir, "stubs", "Adobe"))) return Path.Combine(dir, "stubs");
        throw new DirectoryNotFoundException("stubs/ not found above " + AppDomain.CurrentDomain.BaseDirectory);
    }

    /// <summary>Version 1 is PSD, 2 is PSB. The XMP holds that many DocumentAncestors entries.</summary>
    public static void Write(string path, int version, int ancestors)
    {
        // Each entry carries a 32-digit hex id, so the default of 300 entries makes the XMP large
        // enough that removing them shrinks the file measurably.
        string list = "<photoshop:DocumentAncestors><rdf:Bag>" + string.Concat(Enumerable.Range(0, ancestors).Select(i => "<rdf:li>xmp.did:" + i.ToString("x32") + "</rdf:li>")) + "</rdf:Bag></photoshop:DocumentAncestors>";
        byte[] xmp = Encoding.UTF8.GetBytes("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"\" xmlns:photoshop=\"http://ns.adobe.com/photoshop/1.0/\" photoshop:ColorMode=\"3\">" + list + "</rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>");
        var s = new MemoryStream();
        // Writes the low n bytes of v, most significant first. For example, put(1060, 2) writes
        // 0x04 0x24.
        Action<long, int> put = (v, n) => { for (int i = n - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i))); };
        // Header fields in order: signature, version, six reserved zero bytes, 3 channels, height
        // 2, width 2, depth 8, colour mode 3.
        s.Write(Encoding.ASCII.GetBytes("8BPS"), 0, 4); put(version, 2); put(0, 6); put(3, 2); put(2, 4); put(2, 4); put(8, 2); put(3, 2);
        put(0, 4);                                                     // colour mode data
        // The length is the 12-byte resource header (signature, id, empty name, size) plus the
        // data, plus one pad byte when the data is odd. A 1001-byte XMP gives 1014.
        put(12 + xmp.Length + (xmp.Length & 1), 4);                    // image resources: XMP (1060) only
        // Two zero bytes form the empty, even-padded resource name. The trailing put adds the pad
        // byte only when the length is odd.
        s.Write(Encoding.ASCII.GetBytes("8BIM"), 0, 4); put(1060, 2); put(0, 2); put(xmp.Length, 4); s.Write(xmp, 0, xmp.Length); put(0, xmp.Length & 1);
        put(0, version == 2 ? 8 : 4);                                  // no layers
        // Compression 0 (raw), then 3 channels of 2×2 pixels, which is 12 bytes of 0x80.
        put(0, 2); s.Write(Enumerable.Repeat((byte)0x80, 12).ToArray(), 0, 12);
        File.WriteAllBytes(path, s.ToArray());
    }

    /// <summary>Runs PsdSlimmer.exe with the arguments from the folder given, stubs/ by default, and returns its exit code.</summary>
    public static int Slim(string arguments, string workingDirectory = null)
    {
        // The executable is taken from the test output folder. With stubs as the working
        // directory, the tool finds the stub editor.
        var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PsdSlimmer.exe"), arguments) { UseShellExecute = false, WorkingDirectory = workingDirectory ?? Stubs };
        using (Process process = Process.Start(psi))
        {
            // A run longer than two minutes is killed and reported as a timeout instead of
            // blocking the test run.
            if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException("PsdSlimmer.exe did not finish"); }
            return process.ExitCode;
        }
    }
}
