/*
 * Runs a command-line tool whose mode comes from the first argument. The shader modes form a
 * chain: one scans the game archive for shader programs and writes a tab-separated index, one cuts
 * chosen programs out, one packs an index selection and side files into a compressed pack, and one
 * unpacks that pack against a game install. The script modes each load a compiled Adhoc script
 * with Read, edit its instruction lists in place using Subs, AdjustJumps, RegisterSymbols or
 * RemoveDebug, and write it back through Save, which refuses output larger than the input. Mode
 * "all" extracts the target scripts and reruns this same executable once per script mode.
 */
using Esprima;
using Esprima.Ast;
using GTAdhocToolchain.Compiler;
using GTAdhocToolchain.CodeGen;
using GTAdhocToolchain.Core;
using GTAdhocToolchain.Core.Instructions;
using GTAdhocToolchain.Disasm;
using GTAdhocToolchain.Preprocessor;

// Each branch reads its own positional arguments from args. A mode that matches no branch falls
// through to the final return 0.
string mode = args[0];

if (mode == "shaderindex")
{
    var indexFiles = new List<string>();
    // args[2] must be present but may be empty; when it is non-empty, its index is listed before
    // the game index from args[1].
    if (!string.IsNullOrEmpty(args[2])) indexFiles.Add(Path.Combine(args[2], "gt.idx"));
    indexFiles.Add(Path.Combine(args[1], "gt.idx"));
    var found = new Dictionary<ulong, string>();
    int files = 0;
    // The scratch folder name includes the process id, so concurrent runs do not share it.
    GameShaders.ForEachFile(indexFiles, Path.Combine(Path.GetTempPath(), "rygt-shaderscan-" + Environment.ProcessId), (path, data) =>
    {
        // Progress is printed once every 2000 files visited.
        if (++files % 2000 == 0) Console.WriteLine($"{files} files, {found.Count} programs");
        // TryAdd keeps the first location seen for each hash, so a program found again in later
        // files is not re-recorded.
        foreach (var (hash, ofs, size) in GameShaders.Find(data)) found.TryAdd(hash, $"{hash:x16}\t{path}\t{ofs}\t{size}");
    });
    // Each line starts with a fixed 16-digit hex hash, so sorting the whole line orders by hash.
    // The shadercodes and shaderpack modes read this same four-column format.
    File.WriteAllLines(args[3], found.Values.OrderBy(x => x));
    Console.WriteLine($"{found.Count} programs in {files} files");
    return 0;
}

if (mode == "shadercodes")
{
    var indexFiles = new List<string>();
    if (!string.IsNullOrEmpty(args[2])) indexFiles.Add(Path.Combine(args[2], "gt.idx"));
    indexFiles.Add(Path.Combine(args[1], "gt.idx"));
    // Blank lines are skipped. Any other line that is not valid hex makes Convert.ToUInt64 throw
    // before anything is extracted.
    var wanted = File.ReadAllLines(args[4]).Where(l => l.Trim().Length > 0).Select(l => Convert.ToUInt64(l.Trim(), 16)).ToHashSet();
    var located = new Dictionary<ulong, (string Path, long Ofs, int Size)>();
    foreach (var line in File.ReadLines(args[3]))
    {
        var f = line.Split('\t');
        var hash = Convert.ToUInt64(f[0], 16);
        // Assignment rather than TryAdd, so if a hash appears twice in the index, the later line
        // wins.
        if (wanted.Contains(hash)) located[hash] = (f[1], long.Parse(f[2]), int.Parse(f[3]));
    }
    Directory.CreateDirectory(args[5]);
    var tmp = Path.Combine(Path.GetTempPath(), "rygt-shadercodes-" + Environment.ProcessId);
    int written = 0;
    try
    {
        // Grouping by archive path means each archive file is extracted once, however many
        // programs it holds.
        foreach (var group in located.GroupBy(kv => kv.Value.Path))
        {
            GameFiles.Extract(indexFiles, new[] { group.Key }, tmp);
            // The extracted copy is looked up under the upper-cased archive path with platform
            // separators. If it is not there, the whole group is skipped.
            string rel = group.Key.ToUpperInvariant().Replace('/', Path.DirectorySeparatorChar);
            var extracted = Path.Combine(tmp, rel);
            if (!File.Exists(extracted)) continue;
            var data = File.ReadAllBytes(extracted);
            // Each extracted file is deleted as soon as it is read, keeping the scratch folder
            // small.
            File.Delete(extracted);
            foreach (var (hash, (_, ofs, size)) in group)
            {
                // A negative result means no start was found, and that program is skipped.
                // Otherwise the slice runs from head up to 32 bytes past the indexed offset. For
                // example, head 4096 and ofs 8000 give 8032 − 4096 = 3936 bytes.
                int head = GameShaders.CodeStart(data, ofs);
                if (head < 0) continue;
                File.WriteAllBytes(Path.Combine(args[5], $"{hash:x16}.bin"), data[head..(int)(ofs + 32)]);
                written++;
            }
        }
    }
    finally { try { Directory.Delete(tmp, true); } catch { } }
    Console.WriteLine($"{written} of {wanted.Count} programs written");
    return 0;
}

if (mode == "shaderpack")
{
    // args[1] is the index file. The first line for a hash wins.
    var located = new Dictionary<ulong, (string Path, long Ofs, int Size)>();
    foreach (var line in File.ReadLines(args[1]))
    {
        var f = line.Split('\t');
        located.TryAdd(Convert.ToUInt64(f[0], 16), (f[1], long.Parse(f[2]), int.Parse(f[3])));
    }
    var shaders = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
    foreach (var line in File.ReadLines(args[2]))
    {
        var f = line.Split('\t');
        // Only two-column lines whose hash exists in the index become records. Names compare
        // case-insensitively, and a repeated name keeps its last hash.
        if (f.Length == 2 && located.ContainsKey(Convert.ToUInt64(f[1], 16))) shaders[f[0]] = Convert.ToUInt64(f[1], 16);
    }

    // Shader records whose program is also listed in replay_other.txt are dropped.
    var otherReplay = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[2]))!, "replay_other.txt");
    if (File.Exists(otherReplay))
    {
        // Only two-column lines contribute hashes to the exclusion set.
        var incomplete = File.ReadLines(otherReplay).Select(l => l.Split('\t')).Where(f => f.Length == 2)
            .Select(f => Convert.ToUInt64(f[1], 16)).ToHashSet();
        // The matching names are copied to a list first, because removing entries from the
        // dictionary while enumerating it would throw.
        foreach (var name in shaders.Where(kv => incomplete.Contains(kv.Value)).Select(kv => kv.Key).ToList()) shaders.Remove(name);
    }

    var readDir = args[4];
    var extras = new List<string>();
    foreach (var file in Directory.EnumerateFiles(readDir))
    {
        var name = Path.GetFileName(file);
        // The && binds tighter than ||, so every .key file is taken, while a .meta file is taken
        // only when its base name is a shader record.
        if (name.EndsWith(".key") || name.EndsWith(".meta") && shaders.ContainsKey(Path.GetFileNameWithoutExtension(name)))
            extras.Add(file);
    }
    // Trimming trailing separators makes GetDirectoryName return the parent of args[4] rather than
    // args[4] itself.
    var decals = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(readDir).TrimEnd('\\', '/'))!, "CUSA03220.else-scope-fix");
    if (File.Exists(decals)) extras.Add(decals);
    // Several records can share one program, so the hashes are deduplicated and sorted before
    // writing.
    var hashes = shaders.Values.Distinct().OrderBy(h => h).ToList();
    using var unpacked = new MemoryStream();
    using (var writer = new BinaryWriter(unpacked, System.Text.Encoding.UTF8, leaveOpen: true))
    {
        // Unpacked layout: an int32 program count, then per program a ulong hash, a
        // length-prefixed UTF-8 path and an int64 offset. After that comes an int32 file count,
        // then per file a name, an int32 length and the raw bytes. The size column is not stored.
        writer.Write(hashes.Count);
        foreach (ulong hash in hashes)
        {
            var p = located[hash];
            writer.Write(hash);
            writer.Write(p.Path);
            writer.Write(p.Ofs);
        }
        writer.Write(extras.Count);
        // Side files are written in ordinal path order, so the pack contents do not depend on
        // directory enumeration order.
        foreach (var file in extras.OrderBy(x => x))
        {
            var data = File.ReadAllBytes(file);
            writer.Write(Path.GetFileName(file));
            writer.Write(data.Length);
            writer.Write(data);
        }
    }
    // The stream is rewound so CopyTo starts from the beginning of what was just written.
    unpacked.Position = 0;
    using (var outFile = File.Create(args[3]))
    {
        // The 8-byte magic is written uncompressed ahead of the Brotli data, and shaderprep checks
        // it before decompressing.
        outFile.Write("RYGTSHD2"u8);
        // leaveOpen keeps outFile usable after the Brotli stream is disposed and flushed, so the
        // next line can read its final length.
        using (var brotli = new System.IO.Compression.BrotliStream(outFile, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            unpacked.CopyTo(brotli);
        // Sizes use integer division by 1048576, so anything under one MiB prints as 0.
        Console.WriteLine($"{args[3]}: {shaders.Count} shader records, {extras.Count(f => f.EndsWith(".key"))} pipelines, {hashes.Count} programs; {unpacked.Length / 1048576} MB in {outFile.Length / 1048576} MB");
    }
    return 0;
}

if (mode == "shaderprep")
{
    string gameDir = args[1], projectDir = args[2], packPath = args[3], output = args[4];
    using (var packFile = File.OpenRead(packPath))
    {
        var magic = new byte[8];
        packFile.ReadExactly(magic);
        // Any file without the exact magic is rejected before decompression starts.
        if (!magic.AsSpan().SequenceEqual("RYGTSHD2"u8)) throw new Exception("not a RyGT shader pack");
        using var brotli = new System.IO.Compression.BrotliStream(packFile, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new BinaryReader(brotli);
        int count = reader.ReadInt32();
        var programs = new List<(ulong Hash, string Path, long Ofs)>();
        // Tuple elements are evaluated left to right, matching the hash, path, offset order
        // shaderpack wrote.
        for (int i = 0; i < count; i++) programs.Add((reader.ReadUInt64(), reader.ReadString(), reader.ReadInt64()));

        string copyDir = Path.Combine(output, "CUSA03220-direct");
        Directory.CreateDirectory(copyDir);
        int extraCount = reader.ReadInt32();
        int copied = 0;
        for (int i = 0; i < extraCount; i++)
        {
            // GetFileName drops any directory part of the stored name, so each file lands directly
            // in its target folder.
            string name = Path.GetFileName(reader.ReadString());
            var data = reader.ReadBytes(reader.ReadInt32());
            // Only the else-scope-fix file goes to the output root; every other side file goes
            // into the direct folder.
            string dest = name.EndsWith(".else-scope-fix") ? Path.Combine(output, name) : Path.Combine(copyDir, name);
            // Existing files are left untouched, and copied counts only newly written ones.
            if (!File.Exists(dest)) { File.WriteAllBytes(dest, data); copied++; }
        }

        string bundleDir = Path.Combine(output, "CUSA03220-programs");
        Directory.CreateDirectory(bundleDir);
        var indexFiles = new List<string>();
        if (!string.IsNullOrEmpty(projectDir)) indexFiles.Add(Path.Combine(projectDir, "gt.idx"));
        indexFiles.Add(Path.Combine(gameDir, "gt.idx"));
        var work = Path.Combine(Path.GetTempPath(), "rygt-shaderprep-" + Environment.ProcessId);
        int bundled = 0;
        try
        {
            // Programs whose .bin already exists are skipped, so a rerun fetches only the missing
            // ones, grouped so each archive file is extracted once.
            foreach (var group in programs.Where(p => !File.Exists(Path.Combine(bundleDir, $"{p.Hash:x16}.bin"))).GroupBy(p => p.Path))
            {
                string? extracted;
                // eboot.bin is not read through the index. It is taken from the project folder if
                // it exists there, otherwise from the game folder.
                if (group.Key == "eboot.bin")
                    extracted = new[] { projectDir, gameDir }.Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d, "eboot.bin")).FirstOrDefault(File.Exists);
                else
                {
                    GameFiles.Extract(indexFiles, new[] { group.Key }, work);
                    extracted = Path.GetFullPath(Path.Combine(work, group.Key.ToUpperInvariant().Replace('/', Path.DirectorySeparatorChar)));
                }
                if (extracted == null || !File.Exists(extracted)) continue;
                var data = File.ReadAllBytes(extracted);
                // Only scratch copies are deleted; an eboot.bin read from a user folder is kept.
                if (extracted.StartsWith(work)) File.Delete(extracted);
                foreach (var (hash, _, ofs) in group)
                {
                    // A program is taken only if 32 bytes fit at its offset and the UInt64 at
                    // offset + 16 equals its hash. Files that do not match the pack therefore
                    // yield fewer programs instead of wrong bytes.
                    if (ofs + 32 > data.Length || BitConverter.ToUInt64(data, (int)ofs + 16) != hash) continue;
                    int head = GameShaders.CodeStart(data, ofs);
                    if (head < 0) continue;
                    File.WriteAllBytes(Path.Combine(bundleDir, $"{hash:x16}.bin"), data[head..(int)(ofs + 32)]);
                    bundled++;
                }
            }
        }
        finally { try { Directory.Delete(work, true); } catch { } }
        Console.WriteLine($"{copied} shader settings written, {bundled} of {programs.Count} programs copied from the game files");
    }
    return 0;
}

if (mode == "extract")
{
    var indexFiles = new List<string>();
    if (!string.IsNullOrEmpty(args[2])) indexFiles.Add(Path.Combine(args[2], "gt.idx"));
    indexFiles.Add(Path.Combine(args[1], "gt.idx"));
    // Arguments from index 4 onward are archive paths. The returned set holds the paths that were
    // actually found.
    var found = GameFiles.Extract(indexFiles, args.Skip(4), args[3]);
    Console.WriteLine($"{found.Count} of {args.Length - 4} extracted");
    return 0;
}

if (mode == "all")
{
    string gameDir = args[1], projectDir = args[2], outDir = Path.GetFullPath(args[3]), appDir = AppContext.BaseDirectory;
    // (patch mode, script in the game files, replacement source or null)
    var jobs = new[]
    {
        (Patch: "uikit", File: "PROJECTS/GT7SP/UI_KIT/UI_KIT.ADC", Source: "openGrim.ad"),
        (Patch: "livery2", File: "PROJECTS/GT7SP/LIVERY2/LIVERY2.ADC", Source: null),
        (Patch: "thumbnail", File: "SCRIPTS/GT7SP/THUMBNAIL/THUMBNAIL.ADC", Source: null),
        (Patch: "gallery", File: "PROJECTS/GT7SP/GALLERY/GALLERY.ADC", Source: null),
        (Patch: "grim", File: "SCRIPTS/GT7SP/GRIM/GRIM.ADC", Source: "grim.ad"),
    };
    // One per-process scratch folder receives every target script before patching.
    string work = Path.Combine(Path.GetTempPath(), "rygt-scripts-" + Environment.ProcessId);
    Directory.CreateDirectory(work);
    var indexFiles = new List<string>();
    if (!string.IsNullOrEmpty(projectDir)) indexFiles.Add(Path.Combine(projectDir, "gt.idx"));
    indexFiles.Add(Path.Combine(gameDir, "gt.idx"));
    var found = GameFiles.Extract(indexFiles, jobs.Select(j => j.File), work);
    Directory.CreateDirectory(outDir);
    int done = 0;
    foreach (var job in jobs)
    {
        // The job paths are already upper case, so no case change is needed to find the extracted
        // copy.
        var file = Path.Combine(work, job.File.Replace('/', Path.DirectorySeparatorChar));
        if (!found.Contains(job.File))
        {
            Console.WriteLine($"[X] {job.File} not found in the game files");
            continue;
        }
        var output = Path.Combine(outDir, Path.GetFileName(job.File));
        // Each patch runs as a child of this same executable with mode, input and output, plus a
        // source file when the job has one. Because the working directory is the app folder, bare
        // names like openGrim.ad resolve there.
        var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        psi.ArgumentList.Add(job.Patch);
        psi.ArgumentList.Add(file);
        psi.ArgumentList.Add(output);
        psi.WorkingDirectory = appDir;
        if (job.Source != null) psi.ArgumentList.Add(job.Source);
        using var child = System.Diagnostics.Process.Start(psi)!;
        // Jobs run one at a time. A job counts as done only if the child exits with 0 and the
        // output file exists.
        child.WaitForExit();
        if (child.ExitCode == 0 && File.Exists(output))
        {
            done++;
            Console.WriteLine($"[OK] {Path.GetFileName(job.File)}");
        }
        else Console.WriteLine($"[X] {job.Patch} failed (exit {child.ExitCode})");
    }
    // Setting ADCPATCH_KEEP to 1 keeps the unpatched extracted scripts for inspection.
    if (Environment.GetEnvironmentVariable("ADCPATCH_KEEP") != "1")
    {
        try { Directory.Delete(work, true); } catch { }
    }
    else Console.WriteLine("originals kept in " + work);
    Console.WriteLine($"{done} of {jobs.Length} scripts patched into {outDir}");
    // The exit code is 1 unless every job succeeded.
    return done == jobs.Length ? 0 : 1;
}

if (mode == "roundtrip")
{
    // Reading and saving unchanged shows whether a script regenerates within its original size.
    var file = Read(args[1], out var map);
    Save(file, map, args[1], args[2]);
    return 0;
}

if (mode == "uikit")
{
    var file = Read(args[1], out var map);
    var ours = Compile(args[3]);
    // Subs searches the whole nested tree, and exactly one openGrim method must exist.
    var progressRoot = Subs(file.TopLevelFrame.Instructions)
        .Where(x => x.Sub.Name?.Name == "openGrim" && x.Sub is InsMethodDefine)
        .ToList();
    if (progressRoot.Count != 1) throw new Exception($"found {progressRoot.Count} openGrim methods");
    // Ins is the list that contains openGrim, not its body. The replacements are therefore matched
    // against openGrim's sibling methods.
    var rootMethods = progressRoot[0].Ins;
    // Methods are taken from the compiled source only if it defines a module. Otherwise nothing is
    // replaced and the file is saved as read.
    var replacements = ours.Instructions.Any(x => x is InsModuleDefine)
        ? Subs(ours.Instructions).Where(x => x.Sub is InsMethodDefine).Select(x => x.Sub).ToList()
        : new List<SubroutineBase>();
    foreach (var replacement in replacements)
    {
        int i = rootMethods.FindIndex(x => x is InsMethodDefine m && m.Name?.Name == replacement.Name.Name);
        if (i < 0) throw new Exception("ProgressRoot has no method " + replacement.Name.Name);
        // Symbols the new code uses that the script lacks are appended to the map. The old line
        // number is kept on the replacement.
        RegisterSymbols(replacement, map, new HashSet<object>(ReferenceEqualityComparer.Instance));
        replacement.LineNumber = rootMethods[i].LineNumber;
        rootMethods[i] = replacement;
        Console.WriteLine("replaced ProgressRoot." + replacement.Name.Name);
    }
    Save(file, map, args[1], args[2]);
    return 0;
}

if (mode == "livery2")
{
    var file = Read(args[1], out var map);
    // The indexer throws if the script has no __not__ symbol.
    var not = map.Symbols["__not__"];
    int patched = 0;
    foreach (var (ins, i, sub) in Subs(file.TopLevelFrame.Instructions))
    {
        if (sub.Name?.Name != "save" || sub is not InsMethodDefine) continue;
        var body = sub.CodeFrame.Instructions;
        // The pattern is a variable path ending in EditTopRoot, its is_online attribute, then a
        // jump-if-false.
        for (int j = 0; j + 2 < body.Count; j++)
        {
            if (body[j] is InsVariableEvaluation root && root.Path.Count > 0 && root.Path[^1].Name.EndsWith("EditTopRoot") &&
                body[j + 1] is InsAttributeEvaluation attr && attr.Path.Count == 1 && attr.Path[0].Name == "is_online" &&
                body[j + 2].InstructionType == AdhocInstructionType.InsJumpIfFalse)
            {
                // Pushing false and applying not leaves one true value, just as the two original
                // instructions left one value. The following jump is then never taken.
                body[j] = new InsBoolConst(false) { LineNumber = root.LineNumber };
                body[j + 1] = new InsUnaryOperator(not) { LineNumber = attr.LineNumber };
                patched++;
            }
        }
    }
    Console.WriteLine("save methods patched: " + patched);

    int gates = 0;
    foreach (var (ins, i, sub) in Subs(file.TopLevelFrame.Instructions))
    {
        if (sub.Name?.Name != "onActivate" || sub is not InsMethodDefine) continue;
        var body = sub.CodeFrame.Instructions;
        for (int j = 0; j + 2 < body.Count; j++)
        {
            // The pattern is a path ending in DecalEditorRoot, then getParent, any one
            // instruction, is_online and not, in that order.
            if (body[j] is InsAttributeEvaluation attr && attr.Path.Count == 1 && attr.Path[0].Name == "getParent" &&
                body[j + 2] is InsAttributeEvaluation attr2 && attr2.Path.Count == 1 && attr2.Path[0].Name == "is_online" &&
                j + 3 < body.Count && body[j + 3] is InsUnaryOperator un && un.Operator.Name == "__not__" &&
                j > 0 && body[j - 1] is InsVariableEvaluation dec && dec.Path[^1].Name == "DecalEditorRoot")
            {
                // The patch is applied only when a GetLocalF sits just before the DecalEditorRoot
                // path and more than four instructions precede getParent.
                if (j > 4 && body[j - 2].InstructionType == AdhocInstructionType.InsGetLocalF)
                {
                    // The pop drops the value is_online would have read, and the pushed false
                    // replaces the not result, so the stack depth is unchanged.
                    body[j + 2] = new InsPop { LineNumber = attr2.LineNumber };
                    body[j + 3] = new InsBoolConst(false) { LineNumber = un.LineNumber };
                    gates++;
                }
            }
        }
    }
    Console.WriteLine("user decal gates patched: " + gates);
    Save(file, map, args[1], args[2]);
    return 0;
}

if (mode == "thumbnail")
{
    var file = Read(args[1], out var map);
    int patched = 0;
    foreach (var (ins, i, sub) in Subs(file.TopLevelFrame.Instructions))
    {
        if (sub.Name?.Name != "captureThumbnail") continue;
        var body = sub.CodeFrame.Instructions;
        // Starting at 1 and stopping three short keeps both j − 1 and j + 3 inside the body.
        for (int j = 1; j + 3 < body.Count; j++)
        {
            // The pattern is file_size, a constant of 10 or 32, the constant 1024, any one
            // instruction, then a less-than comparison.
            if (body[j] is InsIntConst size && (size.Value == 10 || size.Value == 32) &&
                body[j - 1] is InsVariableEvaluation fs && fs.Path.Count == 1 && fs.Path[0].Name == "file_size" &&
                body[j + 1] is InsIntConst lim && lim.Value == 1024 &&
                body[j + 3] is InsBinaryOperator cmp && cmp.Operator.Name == "__lt__")
            {
                // Only the constant after file_size becomes 0; the 1024 and the comparison stay as
                // they are.
                size.Value = 0;
                patched++;
            }
        }
    }
    Console.WriteLine("size checks patched: " + patched);
    Save(file, map, args[1], args[2]);
    return 0;
}

if (mode == "gallery")
{
    var file = Read(args[1], out var map);
    var ins = file.TopLevelFrame.Instructions;
    int cls = ins.FindIndex(x => x is InsClassDefine c && c.Name.Name == "DecalStrategy");
    // requestMyLibrary is searched only between the DecalStrategy class define and the next class
    // define, and Single throws unless exactly one method matches.
    int next = ins.FindIndex(cls + 1, x => x is InsClassDefine);
    var body = ins.Skip(cls).Take(next - cls).OfType<InsMethodDefine>()
        .Single(x => x.Name?.Name == "requestMyLibrary").CodeFrame.Instructions;
    int player = body.FindIndex(x => x is InsVariableEvaluation v && v.Path[^1].Name == "Player");
    // The expected shape from the Player path onward is: three instructions, a logical and, an
    // is_online path, then a jump-if-false.
    if (player < 0 || body[player + 4] is not InsLogicalAnd || body[player + 5] is not InsVariableEvaluation check ||
        check.Path[0].Name != "is_online" || body[player + 6] is not InsJumpIfFalse)
        throw new Exception("requestMyLibrary is not as expected");
    // The Player path becomes a true constant, and the five instructions after it are removed. The
    // true value then feeds the jump-if-false directly, so it never jumps.
    body[player] = new InsBoolConst(true) { LineNumber = body[player].LineNumber };
    AdjustJumps(body, player + 1, 5);
    Console.WriteLine("requestMyLibrary: user decal folder always listed");
    Save(file, map, args[1], args[2]);
    return 0;
}

if (mode == "grim")
{
    var file = Read(args[1], out var map);
    var compiled = Compile(args[3]);
    var original = file.TopLevelFrame.Instructions;
    int asserts = 0;
    var replaced = new HashSet<string>();
    foreach (var (module, name) in new[]
        {
            ("GrimDecal", "requestDecalList"),
            ("GrimLivery", "liveryTest"),
            ("GrimLivery", "requestLiveryTest"),
        })
    {
        // Single throws unless the compiled source defines exactly one function of that name.
        var replacement = Subs(compiled.Instructions)
            .Select(x => x.Sub).Single(x => x is InsFunctionDefine d && d.Name.Name == name);
        int m = original.FindIndex(x => x is InsModuleDefine d && d.Path[^1].Name == module);
        // The function taken is the first one with that name at or after the module's define.
        int i = m < 0 ? -1 : original.FindIndex(m, x => x is InsFunctionDefine d && d.Name.Name == name);
        if (i < 0) throw new Exception($"{module}.{name} not found");
        // Symbols the compiled function needs are appended to the file's map, and it takes the
        // replaced function's line number.
        RegisterSymbols(replacement, map, new HashSet<object>(ReferenceEqualityComparer.Instance));
        replacement.LineNumber = original[i].LineNumber;
        original[i] = replacement;
        replaced.Add(module);
        Console.WriteLine("replaced " + module + "." + name);
    }
    foreach (var module in new[]{"GrimDecal"})
    {
        int m = original.FindIndex(x => x is InsModuleDefine d && d.Path[^1].Name == module);
        // The module's range runs up to the next module define, or to the end of the list if there
        // is none.
        int end = original.FindIndex(m + 1, x => x is InsModuleDefine);
        if (end < 0) end = original.Count;
        // The subroutines are listed before any removal, because RemoveDebug changes the lists
        // Subs would still be walking.
        foreach (var f in Subs(original.GetRange(m, end - m)).ToList().Select(x => x.Sub))
            asserts += RemoveDebug(f.CodeFrame.Instructions);
    }
    Console.WriteLine("debug asserts/logs removed: " + asserts);

    // Drop unused symbols and renumber the rest in their original order.
    PruneSymbols(file, map);
    Save(file, map, args[1], args[2]);
    return 0;
}

return 0;

static AdhocFile Read(string path, out AdhocSymbolMap map)
{
    // Only the first script in the file is used. Each symbol's Id is set to its table position,
    // and a repeated name keeps its first entry in the map.
    var file = AdhocFile.ReadFromFile(path)[0];
    map = new AdhocSymbolMap();
    for (int i = 0; i < file.SymbolTable.Count; i++)
    {
        file.SymbolTable[i].Id = i;
        map.Symbols.TryAdd(file.SymbolTable[i].Name, file.SymbolTable[i]);
    }

    return file;
}

static IEnumerable<(List<InstructionBase> Ins, int I, SubroutineBase Sub)> Subs(List<InstructionBase> list)
{
    // Walks depth-first, yielding each subroutine together with the list holding it and its index,
    // before descending into its body.
    for (int i = 0; i < list.Count; i++)
    {
        if (list[i] is SubroutineBase s)
        {
            yield return (list, i, s);
            foreach (var x in Subs(s.CodeFrame.Instructions)) yield return x;
        }
    }
}

// Adds every symbol reachable from node to the map, walking toolchain objects and collections by reflection.
static void RegisterSymbols(object? node, AdhocSymbolMap map, HashSet<object> seen)
{
    // Reference equality in seen stops cycles and shared nodes from being walked twice.
    if (node == null || !seen.Add(node)) return;
    if (node is AdhocSymbol symbol)
    {
        if (!map.Symbols.TryGetValue(symbol.Name, out var existing))
        {
            // A new name gets the next free Id, the current map count, so symbols added here
            // always follow the existing ones.
            existing = new AdhocSymbol(map.Symbols.Count, symbol.Name, symbol.HasHexEscape);
            map.Symbols.Add(symbol.Name, existing);
        }

        return;
    }

    if (node is string || node.GetType().IsPrimitive || node is Enum) return;
    if (node is System.Collections.IEnumerable list)
    {
        foreach (object? item in list) RegisterSymbols(item, map, seen);
        return;
    }

    // Indexers are skipped, as are properties whose declared type is neither a toolchain type nor
    // a collection. A getter that throws is skipped too.
    foreach (var property in node.GetType().GetProperties())
    {
        if (property.GetIndexParameters().Length != 0) continue;
        var t = property.PropertyType;
        if (t.IsPrimitive || t == typeof(string) || t.IsEnum) continue;
        bool composite = (t.Namespace ?? "").StartsWith("GTAdhocToolchain") || typeof(System.Collections.IEnumerable).IsAssignableFrom(t);
        if (!composite) continue;
        object? value;
        try { value = property.GetValue(node); }
        catch { continue; }

        RegisterSymbols(value, map, seen);
    }
}

static AdhocCodeFrame Compile(string sourcePath)
{
    var preprocessor = new AdhocScriptPreprocessor();
    preprocessor.SetCurrentFileName(Path.GetFileName(sourcePath));
    // The text is preprocessed first. Parse errors are all collected, then thrown together as one
    // exception listing each description and line.
    string preprocessed = preprocessor.Preprocess(File.ReadAllText(sourcePath));
    var errors = new CollectingErrorHandler();
    var tree = new AdhocAbstractSyntaxTree(new ParserOptions { ErrorHandler = errors });
    var script = tree.ParseScript(preprocessed, sourcePath, false);
    if (errors.Errors.Any()) throw new Exception(string.Join("\n", errors.Errors.Select(e => $"{e.Description} line {e.LineNumber}")));
    // The value 12 is passed to the compiler as given.
    return new AdhocScriptCompiler(12).CompileScript(script, sourcePath);
}

// Keep only the symbols the code references, renumbered in their original order.
static void PruneSymbols(AdhocFile file, AdhocSymbolMap map)
{
    var used = new AdhocSymbolMap();
    // used is filled only with names reachable from the code tree, so a name left only in the
    // table is dropped.
    RegisterSymbols(file.TopLevelFrame, used, new HashSet<object>(ReferenceEqualityComparer.Instance));
    var order = map.Symbols.Where(kv => used.Symbols.ContainsKey(kv.Key)).ToList();
    Console.WriteLine($"symbols: {map.Symbols.Count} -> {order.Count}");
    map.Symbols.Clear();
    // The Ids become dense again. For example, a = 0, b = 1, c = 2 with b unused become a = 0, c =
    // 1.
    for (int i = 0; i < order.Count; i++)
    {
        order[i].Value.Id = i;
        map.Symbols.Add(order[i].Key, order[i].Value);
    }
}

static void Save(AdhocFile file, AdhocSymbolMap map, string original, string output)
{
    // Generation reads symbol Ids by name from this static table, so it must be set before
    // Generate runs.
    AdhocStream.SymbolIdsByName = map.Symbols.ToDictionary(kv => kv.Key, kv => kv.Value.Id);
    var generator = new AdhocCodeGen(file.TopLevelFrame, map);
    generator.Generate();
    string tmp = output + ".tmp";
    // Generated bytes go through a temporary file next to the output so their length can be
    // checked before anything is written.
    generator.SaveTo(tmp);
    byte[] piece = File.ReadAllBytes(tmp);
    File.Delete(tmp);
    long size = new FileInfo(original).Length;
    // A script larger than the original is rejected. A smaller one is zero-padded to the original
    // length: for example, 9000 bytes against 9216 get 216 zero bytes.
    if (piece.Length > size) throw new Exception($"patched script is {piece.Length} bytes, more than the original {size}");
    var padded = new byte[size];
    piece.CopyTo(padded, 0);
    File.WriteAllBytes(output, padded);
    Console.WriteLine($"{output}: {piece.Length} of {size} bytes");
}

// The jump and try/catch indices are instruction positions, so removing a range means every
// position behind it has to move back the same amount.
static void AdjustJumps(List<InstructionBase> ins, int i, int n)
{
    // Only targets at or past i + n move back. For example, removing 5 at index 11 moves a jump
    // target of 40 to 35, while a target of 8 stays.
    int after = i + n;
    ins.RemoveRange(i, n);
    foreach (var x in ins)
    {
        switch (x)
        {
            case InsJump j when j.JumpInstructionIndex >= after:
                j.JumpInstructionIndex -= n;
                break;
            case InsJumpIfFalse j when j.JumpIndex >= after:
                j.JumpIndex -= n;
                break;
            case InsJumpIfTrue j when j.JumpIndex >= after:
                j.JumpIndex -= n;
                break;
            case InsLogicalBase l when l.InstructionJumpIndex >= after:
                l.InstructionJumpIndex -= n;
                break;
            case InsTryCatch c when c.InstructionIndex >= after:
                c.InstructionIndex -= n;
                break;
        }
    }
}

// Removes `if (GetVersionBuild() == "debug")` blocks that call main.DebugTool.Assert, and calls to
// main.DebugTool.putHere; returns how many were removed.
static int RemoveDebug(List<InstructionBase> ins)
{
    int removed = 0;
    for (int i = 0; i < ins.Count; i++)
    {
        int end = -1;
        // The guard must compare GetVersionBuild() with "debug", and its jump target must end the
        // block with a call, a pop and a leave-scope, opened by a DebugTool.Assert path.
        if (i + 4 < ins.Count && ins[i] is InsVariableEvaluation g && g.Path.Count == 1 && g.Path[0].Name == "GetVersionBuild" &&
            ins[i + 1] is InsCall gv && gv.ArgumentCount == 0 &&
            ins[i + 2] is InsStringConst tag && tag.String.Name == "debug" &&
            ins[i + 3] is InsBinaryOperator op && op.Operator.Name == "__eq__" &&
            ins[i + 4] is InsJumpIfFalse guard && guard.JumpIndex > i + 5 && guard.JumpIndex <= ins.Count &&
            ins[guard.JumpIndex - 1] is InsLeaveScope && IsDebugTool(ins[i + 5], "Assert") &&
            ins[guard.JumpIndex - 2] is InsPop && ins[guard.JumpIndex - 3] is InsCall)
        {
            bool pure = true;
            // The block is removed only if nothing between its opening and its final call is
            // another call, jump, logical operator or subroutine.
            for (int j = i + 5; j < guard.JumpIndex - 3; j++)
                if (ins[j] is InsCall or InsJump or InsJumpIfFalse or InsJumpIfTrue or InsLogicalBase or SubroutineBase) pure = false;
            if (pure) end = guard.JumpIndex;
        }
        else if (IsDebugTool(ins[i], "putHere"))
        {
            int j = i + 1;
            // The scan stops at the first call or control instruction, and removal needs that to
            // be a call followed by a pop.
            for (; j < ins.Count && ins[j] is not (InsCall or InsJump or InsJumpIfFalse or InsJumpIfTrue or InsLogicalBase or SubroutineBase); j++) { }
            if (j + 1 < ins.Count && ins[j] is InsCall && ins[j + 1] is InsPop) end = j + 2;
        }
        if (end < 0) continue;
        int n = end - i;
        // The range is only removed when nothing else jumps into it.
        bool noneOut = !ins.Any(x =>
            x is InsJump j && j.JumpInstructionIndex > i && j.JumpInstructionIndex < end ||
            x is InsJumpIfFalse f && f.JumpIndex > i && f.JumpIndex < end && x != ins[Math.Min(i + 4, ins.Count - 1)] ||
            x is InsJumpIfTrue t && t.JumpIndex > i && t.JumpIndex < end ||
            x is InsLogicalBase l && l.InstructionJumpIndex > i && l.InstructionJumpIndex < end ||
            x is InsTryCatch c && c.InstructionIndex > i && c.InstructionIndex < end);
        if (noneOut)
        {
            AdjustJumps(ins, i, n);
            removed++;
            // Stepping i back means the loop re-checks the same index, which now holds whatever
            // followed the removed range.
            i -= 1;
        }
    }
    return removed;
}

// The path must have exactly four parts, starting main, DebugTool, fn; the fourth part is not
// checked.
static bool IsDebugTool(InstructionBase x, string fn) =>
    x is InsVariableEvaluation v && v.Path.Count == 4 && v.Path[0].Name == "main" &&
    v.Path[1].Name == "DebugTool" && v.Path[2].Name == fn;

// Removes debug code from the top level and from every subroutine of the file.
static int RemoveAllDebug(AdhocFile file)
{
    int removed = RemoveDebug(file.TopLevelFrame.Instructions);
    // The subroutine list is taken before any removal, because removal changes the lists being
    // walked.
    foreach (var (ins, i, sub) in Subs(file.TopLevelFrame.Instructions).ToList())
        removed += RemoveDebug(sub.CodeFrame.Instructions);
    return removed;
}
