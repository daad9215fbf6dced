/*
 * Extracts a requested set of files from packed game volumes into a folder and returns the set of
 * paths it extracted. Each index file is opened with the first default keyset that loads it. Its
 * registered files are then matched against the requests, ignoring case and slash style, and
 * unpacked. A shared done set keeps a path found in several indexes from being extracted twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GTToolsSharp;
using GTToolsSharp.BTree;
using GTToolsSharp.Encryption;
using GTToolsSharp.Volumes;
using Syroot.BinaryData.Core;

internal static class GameFiles
{
    public static HashSet<string> Extract(IEnumerable<string> indexFiles, IEnumerable<string> paths, string outputDir)
    {
        // Requests are normalized the same way volume paths are below, e.g. "data\car.bin" becomes
        // "DATA/CAR.BIN".
        var wanted = new HashSet<string>(paths.Select(p => p.Replace('\\', '/').ToUpperInvariant()));
        var done = new HashSet<string>();

        foreach (var indexPath in indexFiles)
        {
            // Once every distinct requested path is done, the remaining indexes are skipped
            // without being opened.
            if (!File.Exists(indexPath) || done.Count == wanted.Count)
            {
                continue;
            }

            GTVolumePFS? volume = null;
            foreach (var keyset in KeysetStore.Default_Keysets)
            {
                volume = GTVolumePFS.Load(keyset, indexPath, false, Endian.Little);
                if (volume is not null)
                {
                    break;
                }
            }

            if (volume is null)
            {
                Console.WriteLine($"could not open {indexPath}");
                continue;
            }

            using (volume)
            {
                var unpacker = new PFSVolumeUnpacker(volume, null);
                var files = volume.BTree.GetAllRegisteredFiles();
                // Maps each file index to its info entry so a registered file's EntryIndex can be
                // resolved to what the unpacker needs.
                var infos = new Dictionary<uint, FileInfoKey>();
                foreach (var info in volume.BTree.FileInfos.Entries)
                {
                    infos[info.FileIndex] = info;
                }

                foreach (var item in files)
                {
                    var volumePath = item.Key.Replace('\\', '/');
                    var upper = volumePath.ToUpperInvariant();
                    if (!wanted.Contains(upper) || done.Contains(upper))
                    {
                        continue;
                    }

                    // The output is written under the upper-cased path, not the volume's original
                    // casing.
                    var output = Path.Combine(outputDir, upper.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    if (!unpacker.UnpackFile(infos[item.Value.EntryIndex], volumePath, output))
                    {
                        continue;
                    }

                    // A path counts as done only after a successful unpack that left a file on
                    // disk, so a failure can still be retried from a later index.
                    if (File.Exists(output))
                    {
                        done.Add(upper);
                        Console.WriteLine($"extracted {upper} from {indexPath}");
                    }
                }
            }
        }

        return done;
    }
}
