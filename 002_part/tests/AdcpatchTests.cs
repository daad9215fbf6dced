using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

// Runs the built adcpatch on volumes and scripts made here. A volume is a zip archive whose comment
// names the key set that opens it; a script is the JSON the script toolchain reads.
public class AdcpatchTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, deleted by Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("adcpatch-test").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string? temp;

    // Runs adcpatch in the test's folder, with its temporary files in temp when that is set.
    (int Code, string Output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "adcpatch")) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        // On Unix, .NET takes the temporary folder from TMPDIR.
        if (temp != null) psi.Environment["TMPDIR"] = temp;
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        // Standard error is drained asynchronously while standard output is read, so neither pipe
        // can fill and stall the process.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Error text follows the output in the returned string.
        return (process.ExitCode, output + error.Result);
    }

    string Volume(string folder, string keyset, params (string Path, byte[] Data)[] files)
    {
        string path = Path.Combine(dir, folder);
        Directory.CreateDirectory(path);
        using var zip = ZipFile.Open(Path.Combine(path, "gt.idx"), ZipArchiveMode.Create);
        // The archive comment names the key set.
        zip.Comment = keyset;
        foreach (var (name, data) in files)
            using (var stream = zip.CreateEntry(name).Open()) stream.Write(data);
        return path;
    }

    [Fact]
    public void ExtractTakesTheUpdateFirstAndCountsMissingFiles()
    {
        string game = Volume("game", "retail", ("data/a.txt", "old"u8.ToArray()), ("data/b.txt", "b"u8.ToArray()));
        string update = Volume("update", "update", ("DATA/A.TXT", "new"u8.ToArray()));
        // The update is searched first, and names match regardless of case and of '/' or '\'.
        // c.txt is in neither volume, giving 2 of 3.
        var (code, output) = Run("extract", game, update, Path.Combine(dir, "out"), "data/a.txt", "DATA\\B.TXT", "data/c.txt");
        Assert.Equal(0, code);
        Assert.Contains("2 of 3 extracted", output);
        // Both files are expected under upper-case names with '/', whatever case was asked for or
        // stored.
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "out", "DATA", "A.TXT")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "out", "DATA", "B.TXT")));
    }

    [Fact]
    public void AnIndexThatNoKeySetOpensIsSkipped()
    {
        string game = Volume("game", "unknown", ("a.txt", "a"u8.ToArray()));
        // An empty string stands for no update volume.
        var (_, output) = Run("extract", game, "", Path.Combine(dir, "out"), "a.txt");
        Assert.Contains("could not open", output);
        Assert.Contains("0 of 1 extracted", output);
    }

    // A program's code header at 0 with one word of code, and its descriptor right behind it at 16.
    static byte[] Shader(ulong hash)
    {
        // The hash sits at 32, inside the descriptor that begins at 16. The program is 56 bytes
        // long.
        var data = new byte[56];
        BitConverter.GetBytes(0xBEEB03FFu).CopyTo(data, 0);
        BitConverter.GetBytes(1u).CopyTo(data, 4);
        "OrbShdr"u8.CopyTo(data.AsSpan(16));
        BitConverter.GetBytes(0x1200u).CopyTo(data, 24);
        BitConverter.GetBytes(hash).CopyTo(data, 32);
        return data;
    }

    [Fact]
    public void ShaderProgramsAreIndexedAndTheirCodeWritten()
    {
        string game = Volume("game", "retail", ("shaders/a.bin", Shader(0xAB)), ("shaders/b.png", Shader(0xCD)));
        string index = Path.Combine(dir, "index.txt"), hashes = Path.Combine(dir, "hashes.txt");
        // b.png has the same bytes as a.bin but is not expected in the index.
        Assert.Equal(0, Run("shaderindex", game, "", index).Code);
        Assert.Equal(new[] { "00000000000000ab\tshaders/a.bin\t16\t18" }, File.ReadAllLines(index));

        File.WriteAllText(hashes, "ab\n");
        var (_, output) = Run("shadercodes", game, "", index, hashes, Path.Combine(dir, "codes"));
        Assert.Contains("1 of 1 programs written", output);
        // Only the first 48 of the 56 bytes are expected as the program's code.
        Assert.Equal(Shader(0xAB)[..48], File.ReadAllBytes(Path.Combine(dir, "codes", "00000000000000ab.bin")));
    }

    [Fact]
    public void ShaderPackCarriesTheSettingsAndIsPreparedFromTheGameFiles()
    {
        string game = Volume("game", "retail", ("shaders/a.bin", Shader(0xAB)));
        string read = Path.Combine(dir, "cache", "read"), index = Path.Combine(dir, "index.txt"), list = Path.Combine(dir, "shaders.txt");
        string pack = Path.Combine(dir, "pack.bin"), output = Path.Combine(dir, "out");
        Directory.CreateDirectory(read);
        // The second row names hash cd at offset 99 of the same file.
        File.WriteAllText(index, "00000000000000ab\tshaders/a.bin\t16\t18\n00000000000000cd\tshaders/a.bin\t99\t18\n");
        // The list has three names, yet the pack is expected to hold one record. The asserts below
        // show sky.meta carried and sea.meta not; sea is also named in replay_other.txt.
        File.WriteAllText(list, "sky\tab\nsea\tcd\nfog\t12\n");
        File.WriteAllText(Path.Combine(dir, "replay_other.txt"), "sea\tcd\n");
        File.WriteAllText(Path.Combine(read, "p.key"), "pipeline");
        File.WriteAllText(Path.Combine(read, "sky.meta"), "sky");
        File.WriteAllText(Path.Combine(read, "sea.meta"), "sea");
        File.WriteAllText(Path.Combine(dir, "cache", "CUSA03220.else-scope-fix"), "decals");

        Assert.Contains("1 shader records, 1 pipelines, 1 programs", Run("shaderpack", index, list, pack, read).Output);
        Assert.Equal("RYGTSHD2"u8.ToArray(), File.ReadAllBytes(pack)[..8]);
        Assert.Contains("3 shader settings written, 1 of 1 programs copied from the game files", Run("shaderprep", game, "", pack, output).Output);
        Assert.Equal("sky", File.ReadAllText(Path.Combine(output, "CUSA03220-direct", "sky.meta")));
        Assert.False(File.Exists(Path.Combine(output, "CUSA03220-direct", "sea.meta")));
        // This file is expected at the output's top level, not in a subfolder.
        Assert.Equal("decals", File.ReadAllText(Path.Combine(output, "CUSA03220.else-scope-fix")));
        Assert.Equal(Shader(0xAB)[..48], File.ReadAllBytes(Path.Combine(output, "CUSA03220-programs", "00000000000000ab.bin")));
    }

    [Fact]
    public void ShaderPrepKeepsThePacksPathsInsideItsFolders()
    {
        // Every name in the pack climbs two levels. From a folder two levels under dir, such as
        // out/CUSA03220-direct, such a name would land in dir itself, beside KEEP.BIN.
        temp = Directory.CreateDirectory(Path.Combine(dir, "TEMP")).FullName;
        File.WriteAllText(Path.Combine(dir, "KEEP.BIN"), "keep");
        string pack = Path.Combine(dir, "pack.bin"), output = Path.Combine(dir, "out");
        using (var file = File.Create(pack))
        {
            file.Write("RYGTSHD2"u8);
            // Disposing the writer finishes the Brotli stream, and the pack is read only after
            // this block.
            using var writer = new BinaryWriter(new BrotliStream(file, CompressionLevel.Fastest));
            // Each program is a count, then a hash, a path and a long. Each setting is a count,
            // then a name, a byte count and the bytes. Strings are length-prefixed by
            // BinaryWriter.
            writer.Write(1); writer.Write(0xABUL); writer.Write("../../keep.bin"); writer.Write(0L);
            writer.Write(1); writer.Write("../../sky.meta"); writer.Write(3); writer.Write("sky"u8);
        }
        // The game volume holds no files here.
        Run("shaderprep", Volume("game", "retail"), "", pack, output);
        Assert.Equal("sky", File.ReadAllText(Path.Combine(output, "CUSA03220-direct", "sky.meta")));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(dir, "KEEP.BIN")));
    }

    const string UiKit = """
        [{"Type":"InsModuleDefine","Path":["ProgressRoot"]},
         {"Type":"InsMethodDefine","LineNumber":7,"Name":"openGrim","CodeFrame":[{"Type":"InsVariableEvaluation","Path":["Grim","open"]},{"Type":"InsCall","ArgumentCount":0}]},
         {"Type":"InsLeaveScope"}]
        """;

    const string Livery = """
        [{"Type":"InsMethodDefine","Name":"save","CodeFrame":[
          {"Type":"InsVariableEvaluation","Path":["ROOT","LiveryEditTopRoot"]},{"Type":"InsAttributeEvaluation","Path":["is_online"]},
          {"Type":"InsJumpIfFalse","JumpIndex":3}]},
         {"Type":"InsMethodDefine","Name":"onActivate","CodeFrame":[
          {"Type":"InsPop"},{"Type":"InsPop"},{"Type":"InsPop"},{"Type":"InsGetLocalF"},{"Type":"InsVariableEvaluation","Path":["DecalEditorRoot"]},
          {"Type":"InsAttributeEvaluation","Path":["getParent"]},{"Type":"InsCall","ArgumentCount":0},{"Type":"InsAttributeEvaluation","Path":["is_online"]},
          {"Type":"InsUnaryOperator","Operator":"__not__"},{"Type":"InsJumpIfFalse","JumpIndex":10}]}]
        """;

    const string Thumbnail = """
        [{"Type":"InsFunctionDefine","Name":"captureThumbnail","CodeFrame":[
          {"Type":"InsVariableEvaluation","Path":["file_size"]},{"Type":"InsIntConst","Value":32},{"Type":"InsIntConst","Value":1024},
          {"Type":"InsBinaryOperator","Operator":"__mul__"},{"Type":"InsBinaryOperator","Operator":"__lt__"}]}]
        """;

    const string Gallery = """
        [{"Type":"InsClassDefine","Name":"DecalStrategy"},
         {"Type":"InsMethodDefine","Name":"requestMyLibrary","CodeFrame":[
          {"Type":"InsVariableEvaluation","Path":["Player"]},{"Type":"InsAttributeEvaluation","Path":["profile"]},{"Type":"InsAttributeEvaluation","Path":["is_user"]},
          {"Type":"InsCall","ArgumentCount":0},{"Type":"InsLogicalAnd","InstructionJumpIndex":6},{"Type":"InsVariableEvaluation","Path":["is_online"]},
          {"Type":"InsJumpIfFalse","JumpIndex":9},{"Type":"InsVariableEvaluation","Path":["listUserFolder"]},{"Type":"InsCall","ArgumentCount":0},{"Type":"InsPop"}]},
         {"Type":"InsLeaveScope"},{"Type":"InsClassDefine","Name":"PresetStrategy"},{"Type":"InsLeaveScope"}]
        """;

    const string Grim = """
        [{"Type":"InsModuleDefine","Path":["GrimDecal"]},
         {"Type":"InsFunctionDefine","Name":"requestDecalList","CodeFrame":[{"Type":"InsVariableEvaluation","Path":["Grim2","requestList"]},{"Type":"InsCall","ArgumentCount":1}]},
         {"Type":"InsFunctionDefine","Name":"decalCount","CodeFrame":[
          {"Type":"InsVariableEvaluation","Path":["GetVersionBuild"]},{"Type":"InsCall","ArgumentCount":0},{"Type":"InsStringConst","String":"debug"},
          {"Type":"InsBinaryOperator","Operator":"__eq__"},{"Type":"InsJumpIfFalse","JumpIndex":9},
          {"Type":"InsVariableEvaluation","Path":["main","DebugTool","Assert","main::DebugTool::Assert"]},{"Type":"InsCall","ArgumentCount":0},{"Type":"InsPop"},{"Type":"InsLeaveScope"},
          {"Type":"InsVariableEvaluation","Path":["main","DebugTool","putHere","main::DebugTool::putHere"]},{"Type":"InsCall","ArgumentCount":0},{"Type":"InsPop"},
          {"Type":"InsIntConst","Value":3}]},
         {"Type":"InsLeaveScope"},
         {"Type":"InsModuleDefine","Path":["GrimLivery"]},
         {"Type":"InsFunctionDefine","Name":"liveryTest","CodeFrame":[{"Type":"InsVariableEvaluation","Path":["Grim2","test"]}]},
         {"Type":"InsFunctionDefine","Name":"requestLiveryTest","CodeFrame":[{"Type":"InsVariableEvaluation","Path":["Grim2","requestTest"]}]},
         {"Type":"InsLeaveScope"}]
        """;

    [Fact]
    public void AllPatchesTheFiveScriptsEachByItsMode()
    {
        string game = Volume("game", "retail", ("PROJECTS/GT7SP/UI_KIT/UI_KIT.ADC", Script(UiKit)), ("PROJECTS/GT7SP/LIVERY2/LIVERY2.ADC", Script(Livery)),
            ("SCRIPTS/GT7SP/THUMBNAIL/THUMBNAIL.ADC", Script(Thumbnail)), ("PROJECTS/GT7SP/GALLERY/GALLERY.ADC", Script(Gallery)), ("SCRIPTS/GT7SP/GRIM/GRIM.ADC", Script(Grim)));
        string output = Path.Combine(dir, "out");
        // "out" is relative and resolves in dir, the working folder. The update folder is never
        // created.
        var (code, text) = Run("all", game, Path.Combine(dir, "update"), "out");
        Assert.True(code == 0, text);
        Assert.Contains("5 of 5 scripts patched", text);
        // A patched script keeps the original's exact length, since it is padded back to fill it.
        Assert.Equal(Script(UiKit).Length, new FileInfo(Path.Combine(output, "UI_KIT.ADC")).Length);
        Assert.Contains("""{"Type":"InsMethodDefine","Name":"openGrim","CodeFrame":[],"LineNumber":7}""", Names(Path.Combine(output, "UI_KIT.ADC")));
        string livery = Names(Path.Combine(output, "LIVERY2.ADC"));
        Assert.Contains("""[{"Type":"InsBoolConst","Value":false},{"Type":"InsUnaryOperator","Operator":"__not__"},{"Type":"InsJumpIfFalse""", livery);
        Assert.Contains("""{"Type":"InsCall","ArgumentCount":0},{"Type":"InsPop"},{"Type":"InsBoolConst","Value":false},{"Type":"InsJumpIfFalse""", livery);
        Assert.Contains("""{"Type":"InsIntConst","Value":0},{"Type":"InsIntConst","Value":1024}""", Names(Path.Combine(output, "THUMBNAIL.ADC")));
        // Five condition instructions give way to one constant, so the jump to listUserFolder
        // moves from 9 to 4.
        Assert.Contains("""[{"Type":"InsBoolConst","Value":true},{"Type":"InsJumpIfFalse","JumpIndex":4},{"Type":"InsVariableEvaluation","Path":["listUserFolder"]}""",
            Names(Path.Combine(output, "GALLERY.ADC")));
        Assert.Equal("""
            [{"Type":"InsModuleDefine","Path":["GrimDecal"]},{"Type":"InsFunctionDefine","Name":"requestDecalList","CodeFrame":[]},
            {"Type":"InsFunctionDefine","Name":"decalCount","CodeFrame":[{"Type":"InsIntConst","Value":3}]},{"Type":"InsLeaveScope"},
            {"Type":"InsModuleDefine","Path":["GrimLivery"]},{"Type":"InsFunctionDefine","Name":"liveryTest","CodeFrame":[]},
            {"Type":"InsFunctionDefine","Name":"requestLiveryTest","CodeFrame":[]},{"Type":"InsLeaveScope"}]
            """.ReplaceLineEndings(""), Names(Path.Combine(output, "GRIM.ADC")));
        // Grim's table has 19 symbols. Only the six module and subroutine names are still used
        // once the bodies are emptied: GrimDecal, requestDecalList, decalCount, GrimLivery,
        // liveryTest and requestLiveryTest.
        Assert.Contains("symbols: 19 -> 6", text);
    }

    [Fact]
    public void AllReportsAScriptMissingFromTheVolumes()
    {
        string game = Volume("game", "retail", ("PROJECTS/GT7SP/UI_KIT/UI_KIT.ADC", Script(UiKit)));
        var (code, text) = Run("all", game, "", Path.Combine(dir, "out"));
        // One missing script sets exit code 1, yet the scripts that were found are still patched.
        Assert.Equal(1, code);
        Assert.Contains("[X] SCRIPTS/GT7SP/GRIM/GRIM.ADC not found in the game files", text);
        Assert.Contains("1 of 5 scripts patched", text);
    }

    [Theory]
    [InlineData("gallery", "is_online", "requestMyLibrary is not as expected")]
    [InlineData("uikit", "openGrim", "found 0 openGrim methods")]
    [InlineData("grim", "requestLiveryTest", "GrimLivery.requestLiveryTest not found")]
    public void AModeStopsWhenItsPatternIsNotFound(string mode, string name, string message)
    {
        string input = Path.Combine(dir, "in.adc"), output = Path.Combine(dir, "out.adc");
        string script = new[] { Gallery, UiKit, Grim }.First(s => s.Contains(name));
        // Renaming the one name the mode looks for removes its pattern. No output file may be left
        // behind.
        File.WriteAllBytes(input, Script(script.Replace(name, "renamed")));
        var (code, text) = Run(mode, input, output, Path.Combine(AppContext.BaseDirectory, mode == "uikit" ? "openGrim.ad" : "grim.ad"));
        Assert.NotEqual(0, code);
        Assert.Contains(message, text);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void APatchedScriptLargerThanTheOriginalIsRefused()
    {
        string input = Path.Combine(dir, "in.adc"), output = Path.Combine(dir, "out.adc");
        // With no zero padding, the patched script cannot fit in the original's length.
        File.WriteAllBytes(input, Script(Livery, padding: 0));
        var (code, text) = Run("livery2", input, output);
        Assert.NotEqual(0, code);
        Assert.Contains("more than the original", text);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void RoundtripWritesAScriptBackUnchanged()
    {
        string input = Path.Combine(dir, "in.adc"), output = Path.Combine(dir, "out.adc");
        File.WriteAllBytes(input, Script(Grim));
        Assert.Equal(0, Run("roundtrip", input, output).Code);
        // Both the length and the instructions must come back the same.
        Assert.Equal(new FileInfo(input).Length, new FileInfo(output).Length);
        Assert.Equal(Names(input), Names(output));
    }

    static readonly string[] SymbolKeys = { "Path", "Name", "Operator", "String" };

    // A compiled script from instructions that give symbols by name, padded with zero bytes as the game's are.
    static byte[] Script(string instructions, int padding = 512)
    {
        // Symbols are numbered in the order they are first seen.
        var symbols = new List<string>();
        JsonNode Id(string name)
        {
            if (!symbols.Contains(name)) symbols.Add(name);
            return symbols.IndexOf(name);
        }
        var frame = Symbols(JsonNode.Parse(instructions), false, v => Id((string)v!));
        var text = new JsonObject { ["Symbols"] = new JsonArray(symbols.Select(s => (JsonNode)s).ToArray()), ["TopLevelFrame"] = frame }.ToJsonString();
        return System.Text.Encoding.UTF8.GetBytes(text).Concat(new byte[padding]).ToArray();
    }

    // A script's instructions with symbols by name again, as compact JSON without line numbers that are 0.
    static string Names(string path)
    {
        // The zero padding is stripped before parsing.
        var root = JsonNode.Parse(File.ReadAllText(path).TrimEnd('\0'))!;
        // A node can have only one parent, so symbols are cloned out of the table. A LineNumber of
        // 0 is dropped so the output compares with instructions written without one.
        return Symbols(root["TopLevelFrame"], false, v => root["Symbols"]![(int)v]!.DeepClone())!.ToJsonString().Replace(",\"LineNumber\":0", "");
    }

    // A copy of node with each symbol value under Path, Name, Operator or String mapped.
    static JsonNode? Symbols(JsonNode? node, bool symbol, Func<JsonValue, JsonNode> map) => node switch
    {
        JsonArray a => new JsonArray(a.Select(x => Symbols(x, symbol, map)).ToArray()),
        JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, Symbols(kv.Value, SymbolKeys.Contains(kv.Key), map)))),
        JsonValue v when symbol => map(v),
        _ => node?.DeepClone(),
    };
}
