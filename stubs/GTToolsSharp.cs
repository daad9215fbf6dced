// Stand-in for the game volume library that adcpatch reads the game's files with. It is not served
// by any registry, so it keeps only the members adcpatch calls and reads a plain volume form of its
// own: gt.idx is a zip archive whose comment names the key set that opens it, and whose entries
// are the volume's files by path.
#nullable disable
using System.IO.Compression;
using GTToolsSharp.BTree;
using GTToolsSharp.Encryption;
using GTToolsSharp.Volumes;

namespace Syroot.BinaryData.Core
{
    public enum Endian { Little, Big }
}

namespace GTToolsSharp.Encryption
{
    public class Keyset
    {
        public Keyset(string name) => Name = name;

        public string Name { get; }
    }
}

namespace GTToolsSharp
{
    public static class KeysetStore
    {
        public static readonly List<Keyset> Default_Keysets = new() { new Keyset("retail"), new Keyset("update") };
    }
}

namespace GTToolsSharp.BTree
{
    public class FileEntryKey { public uint EntryIndex { get; set; } }

    public class FileInfoKey { public uint FileIndex { get; set; } }

    public class FileInfoBTree { public List<FileInfoKey> Entries { get; } = new(); }

    public class PFSBTree
    {
        readonly ZipArchive archive;

        public PFSBTree(ZipArchive archive)
        {
            this.archive = archive;
            for (int i = 0; i < archive.Entries.Count; i++) FileInfos.Entries.Add(new FileInfoKey { FileIndex = (uint)i });
        }

        public FileInfoBTree FileInfos { get; } = new();

        // Every file path in the volume, each with the index of its info entry.
        public Dictionary<string, FileEntryKey> GetAllRegisteredFiles() =>
            archive.Entries.Select((entry, i) => (entry, i)).Where(x => !x.entry.FullName.EndsWith('/'))
                .ToDictionary(x => x.entry.FullName, x => new FileEntryKey { EntryIndex = (uint)x.i });
    }
}

namespace GTToolsSharp.Volumes
{
    public sealed class GTVolumePFS : IDisposable
    {
        GTVolumePFS(ZipArchive archive)
        {
            Archive = archive;
            BTree = new PFSBTree(archive);
        }

        internal ZipArchive Archive { get; }

        public PFSBTree BTree { get; }

        // The volume, or null when this key set does not open the index.
        public static GTVolumePFS Load(Keyset keyset, string indexPath, bool isPatchVolume = false, Syroot.BinaryData.Core.Endian endian = Syroot.BinaryData.Core.Endian.Little)
        {
            ZipArchive archive;
            try { archive = ZipFile.OpenRead(indexPath); }
            catch (InvalidDataException) { return null; }
            if (archive.Comment == keyset.Name) return new GTVolumePFS(archive);
            archive.Dispose();
            return null;
        }

        public void Dispose() => Archive.Dispose();
    }

    public class PFSVolumeUnpacker
    {
        readonly GTVolumePFS volume;

        public PFSVolumeUnpacker(GTVolumePFS volume, string outputDirectory = null) => this.volume = volume;

        // Writes the file behind info to outputPath; false when the entry is not that file.
        public bool UnpackFile(FileInfoKey info, string volumePath, string outputPath)
        {
            var entry = volume.Archive.Entries[(int)info.FileIndex];
            if (entry.FullName != volumePath) return false;
            entry.ExtractToFile(outputPath, true);
            Console.WriteLine($"unpacked {volumePath}");
            return true;
        }
    }
}
