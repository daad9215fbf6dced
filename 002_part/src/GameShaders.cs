/*
 * Scans game volume files for shader descriptors and extracts the program code around them.
 * ForEachFile opens each index file with the first keyset that loads it. It unpacks every
 * not-yet-seen file with an eligible extension into one reused temporary file and hands the bytes
 * to a callback. Find locates descriptors in such bytes, and CodeStart or ProgramBytes use a
 * descriptor's footer offset to reach the code before it.
 */
using GTToolsSharp;
using GTToolsSharp.BTree;
using GTToolsSharp.Encryption;
using GTToolsSharp.Volumes;
using Syroot.BinaryData.Core;

/// <summary>Collecting game shader programs. Shader descriptors start with the "OrbShdr"
/// signature (code footer at +8, handle at +16).</summary>
internal static class GameShaders
{
    static readonly byte[] Signature = "OrbShdr"u8.ToArray();

    /// <summary>Every shader descriptor in one file: (handle, offset of the descriptor, code footer).</summary>
    public static List<(ulong Handle, long Descriptor, int CodeFooter)> Find(byte[] data)
    {
        var result = new List<(ulong Handle, long Descriptor, int CodeFooter)>();
        int at = 0;
        while (true)
        {
            int i = data.AsSpan(at).IndexOf(Signature);
            if (i < 0) return result;

            at += i;
            // A match is recorded only when 32 bytes remain from its start, so the reads at +8 and
            // +16 stay inside the array.
            if (at + 32 <= data.Length)
            {
                uint code = BitConverter.ToUInt32(data, at + 8);
                ulong handle = BitConverter.ToUInt64(data, at + 16);
                // The footer is the word at +8 without its low byte, so 0x00012345 gives 0x123.
                result.Add((handle, at, (int)(code >> 8)));
            }
            // The search resumes after this signature, so overlapping matches are not reported.
            at += Signature.Length;
        }
    }

    public static byte[] ProgramBytes(byte[] data, long footer, int length)
    {
        // With footer 100 and length 200, start is clamped to 0 and end is 132, if the data is
        // long enough.
        int size = Math.Clamp(length, 0, 65536);
        long start = Math.Max(0, footer - size);
        long end = Math.Min(data.Length, footer + 32);
        return data[(int)start..(int)end];
    }

    /// <summary>Start of the program code that ends at the given footer.</summary>
    /// <returns>Header start, or -1.</returns>
    public static int CodeStart(byte[] data, long footer)
    {
        const uint CodeMagic = 0xBEEB03FF;
        // Steps back 4 bytes at a time from 8 bytes before the footer, at most 1 MiB back.
        for (long at = footer - 8; at >= 0 && footer - at <= 0x100000; at -= 4)
        {
            if (BitConverter.ToUInt32(data, (int)at) != CodeMagic) continue;

            uint words = BitConverter.ToUInt32(data, (int)at + 4);    // declared length
            // A header counts only if its declared word count reaches exactly the footer: 3 words
            // place it 32 bytes before.
            if (at + (long)((words + 1UL) * 8UL) == footer) return (int)at;       // and it ends where the descriptor begins
        }
        return -1;
    }

    /// <summary>Enumerate files inside index files. Anything that fails to open
    /// or unpack is skipped silently.</summary>
    public static void ForEachFile(IEnumerable<string> indexFiles,
        string tempDir, Action<string, byte[]> visit)
    {
        // Shared across all index files, so a path found in several volumes is visited only from
        // the first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(tempDir);
        string scan = Path.Combine(tempDir, "scan.bin");

        foreach (var indexPath in indexFiles)
        {
            if (!File.Exists(indexPath)) continue;

            GTVolumePFS? pfs = null;
            foreach (var keyset in KeysetStore.Default_Keysets)
            {
                pfs = GTVolumePFS.Load(keyset, indexPath);
                if (pfs != null) break;
            }
            if (pfs == null) continue;

            using (pfs)
            {
                var unpacker = new PFSVolumeUnpacker(pfs);
                // Lets each registered file find its entry by index.
                var keys = new Dictionary<uint, FileInfoKey>();
                foreach (var entry in pfs.BTree.FileInfos.Entries)
                    keys[entry.FileIndex] = entry;

                foreach (var file in pfs.BTree.GetAllRegisteredFiles())
                {
                    string relative = file.Key.Replace('\\', '/');
                    if (!seen.Add(relative) || SkipExtensions.Contains(Path.GetExtension(relative))) continue;

                    // Clears the previous file's output so stale bytes are not visited again.
                    if (File.Exists(scan)) File.Delete(scan);
                    TextWriter stdout = Console.Out;
                    // Silences the unpacker's console output, and the finally block restores it
                    // even if unpacking throws.
                    Console.SetOut(TextWriter.Null);
                    try { if (!unpacker.UnpackFile(keys[file.Value.EntryIndex], relative, scan)) continue; }
                    finally { Console.SetOut(stdout); }
                    if (File.Exists(scan)) visit(relative, File.ReadAllBytes(scan));
                }
            }
        }
        // Removes the temporary file once every volume has been scanned.
        if (File.Exists(scan)) File.Delete(scan);
    }

    static readonly HashSet<string> SkipExtensions = new(StringComparer.OrdinalIgnoreCase)
    {   // files that never carry a shader descriptor
        ".JXR", ".JPG", ".PNG", ".MP4", ".SXD", ".SXD2", ".SXD3", ".AST", ".GTESD",
        ".OTF", ".TTF", ".SVG", ".JSON", ".TXT", ".ADC", ".MPROJECT", ".ECP", ".CSS", ".JS",
    };
}
