// Stand-in for the script toolchain that adcpatch builds on (compiler, code generator, disassembler and
// preprocessor). It is not served by any registry, so it keeps only the members adcpatch calls and a
// plain compiled form of its own: a compiled script is JSON, the symbol table by id and then the
// top-level frame, each instruction naming its type and giving its properties, symbols by id.
#nullable disable
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Esprima;
using GTAdhocToolchain.Core;
using GTAdhocToolchain.Core.Instructions;

namespace GTAdhocToolchain.Core
{
    public class AdhocSymbol
    {
        public AdhocSymbol(int id, string name, bool hasHexEscape)
        {
            Id = id;
            Name = name;
            HasHexEscape = hasHexEscape;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool HasHexEscape { get; set; }
    }

    public class AdhocSymbolMap
    {
        public Dictionary<string, AdhocSymbol> Symbols { get; } = new();
    }

    public class AdhocCodeFrame
    {
        public List<InstructionBase> Instructions { get; set; } = new();
    }

    public static class AdhocStream
    {
        // The id each symbol is written as; set by the caller before code is generated.
        public static Dictionary<string, int> SymbolIdsByName = new();
    }

    public enum AdhocInstructionType
    {
        InsMethodDefine, InsFunctionDefine, InsModuleDefine, InsClassDefine, InsVariableEvaluation,
        InsAttributeEvaluation, InsJump, InsJumpIfFalse, InsJumpIfTrue, InsLogicalAnd, InsTryCatch, InsBoolConst,
        InsIntConst, InsStringConst, InsUnaryOperator, InsBinaryOperator, InsPop, InsCall, InsLeaveScope, InsGetLocalF,
    }

    public abstract class InstructionBase
    {
        public int LineNumber { get; set; }
        public AdhocInstructionType InstructionType => Enum.Parse<AdhocInstructionType>(GetType().Name);
    }

    // A method or function: its name, and its body in its own frame.
    public abstract class SubroutineBase : InstructionBase
    {
        public AdhocSymbol Name { get; set; }
        public AdhocCodeFrame CodeFrame { get; set; } = new();
    }
}

namespace GTAdhocToolchain.Core.Instructions
{
    public class InsMethodDefine : SubroutineBase { }
    public class InsFunctionDefine : SubroutineBase { }
    // Modules and classes are flat: their members follow them in the same list up to an InsLeaveScope.
    public class InsModuleDefine : InstructionBase { public List<AdhocSymbol> Path { get; set; } = new(); }
    public class InsClassDefine : InstructionBase { public AdhocSymbol Name { get; set; } }
    public class InsVariableEvaluation : InstructionBase { public List<AdhocSymbol> Path { get; set; } = new(); }
    public class InsAttributeEvaluation : InstructionBase { public List<AdhocSymbol> Path { get; set; } = new(); }
    public class InsJump : InstructionBase { public int JumpInstructionIndex { get; set; } }
    public class InsJumpIfFalse : InstructionBase { public int JumpIndex { get; set; } }
    public class InsJumpIfTrue : InstructionBase { public int JumpIndex { get; set; } }
    public abstract class InsLogicalBase : InstructionBase { public int InstructionJumpIndex { get; set; } }
    public class InsLogicalAnd : InsLogicalBase { }
    public class InsTryCatch : InstructionBase { public int InstructionIndex { get; set; } }
    public class InsBoolConst : InstructionBase
    {
        public InsBoolConst(bool value) => Value = value;
        public bool Value { get; set; }
    }
    public class InsIntConst : InstructionBase { public int Value { get; set; } }
    public class InsStringConst : InstructionBase { public AdhocSymbol String { get; set; } }
    public class InsUnaryOperator : InstructionBase
    {
        public InsUnaryOperator(AdhocSymbol op) => Operator = op;
        public AdhocSymbol Operator { get; set; }
    }
    public class InsBinaryOperator : InstructionBase { public AdhocSymbol Operator { get; set; } }
    public class InsPop : InstructionBase { }
    public class InsCall : InstructionBase { public int ArgumentCount { get; set; } }
    public class InsLeaveScope : InstructionBase { }
    public class InsGetLocalF : InstructionBase { }
}

namespace GTAdhocToolchain.Disasm
{
    public class AdhocFile
    {
        public List<AdhocSymbol> SymbolTable { get; set; } = new();
        public AdhocCodeFrame TopLevelFrame { get; set; } = new();

        // Reads a compiled script; the zero bytes a script may be padded with are not part of it.
        public static AdhocFile[] ReadFromFile(string path)
        {
            var data = File.ReadAllBytes(path);
            var root = JsonNode.Parse(data.AsSpan(0, Array.FindLastIndex(data, b => b != 0) + 1))!;
            var file = new AdhocFile();
            foreach (var name in root["Symbols"]!.AsArray())
                file.SymbolTable.Add(new AdhocSymbol(file.SymbolTable.Count, (string)name, false));
            file.TopLevelFrame = (AdhocCodeFrame)ReadValue(typeof(AdhocCodeFrame), root["TopLevelFrame"], file.SymbolTable);
            return new[] { file };
        }

        static object ReadValue(Type type, JsonNode node, List<AdhocSymbol> table)
        {
            if (type == typeof(AdhocSymbol)) return table[(int)node];
            if (type == typeof(List<AdhocSymbol>)) return node.AsArray().Select(x => table[(int)x]).ToList();
            if (type == typeof(AdhocCodeFrame))
                return new AdhocCodeFrame { Instructions = node.AsArray().Select(x => (InstructionBase)ReadValue(typeof(InstructionBase), x, table)).ToList() };
            if (type != typeof(InstructionBase)) return node.Deserialize(type);

            var instruction = RuntimeHelpers.GetUninitializedObject(typeof(InsPop).Assembly.GetType("GTAdhocToolchain.Core.Instructions." + node["Type"])
                ?? throw new InvalidDataException("unknown instruction " + node["Type"]));
            foreach (var (key, value) in node.AsObject().Where(kv => kv.Key != "Type"))
            {
                var property = instruction.GetType().GetProperty(key) ?? throw new InvalidDataException($"{node["Type"]} has no {key}");
                property.SetValue(instruction, ReadValue(property.PropertyType, value, table));
            }
            return instruction;
        }
    }
}

namespace GTAdhocToolchain.CodeGen
{
    public class AdhocCodeGen
    {
        readonly AdhocCodeFrame frame;
        readonly AdhocSymbolMap map;
        JsonObject output;

        public AdhocCodeGen(AdhocCodeFrame frame, AdhocSymbolMap map)
        {
            this.frame = frame;
            this.map = map;
        }

        public void Generate()
        {
            var ids = AdhocStream.SymbolIdsByName;
            output = new JsonObject
            {
                ["Symbols"] = new JsonArray(map.Symbols.Keys.OrderBy(name => ids[name]).Select(name => (JsonNode)name).ToArray()),
                ["TopLevelFrame"] = Write(frame),
            };
        }

        public void SaveTo(string path) => File.WriteAllText(path, output.ToJsonString());

        static JsonNode Write(object value)
        {
            switch (value)
            {
                case AdhocSymbol symbol: return AdhocStream.SymbolIdsByName[symbol.Name];
                case List<AdhocSymbol> path: return new JsonArray(path.Select(Write).ToArray());
                case AdhocCodeFrame code: return new JsonArray(code.Instructions.Select(Write).ToArray());
                case InstructionBase instruction:
                    var node = new JsonObject { ["Type"] = instruction.GetType().Name };
                    foreach (var property in instruction.GetType().GetProperties().Where(p => p.CanWrite))
                        if (property.GetValue(instruction) is { } item) node[property.Name] = Write(item);
                    return node;
                default: return JsonSerializer.SerializeToNode(value);
            }
        }
    }
}

namespace GTAdhocToolchain.Preprocessor
{
    // The scripts adcpatch compiles use no directives, so the source is handed on as it is.
    public class AdhocScriptPreprocessor
    {
        public void SetCurrentFileName(string name) { }

        public string Preprocess(string source) => source;
    }
}

namespace GTAdhocToolchain.Compiler
{
    // Reads module declarations holding methods and functions with empty bodies:
    // module A { method m(args) { } function f(args) { } }. Anything else is a parse error with its line.
    public class AdhocAbstractSyntaxTree
    {
        public AdhocAbstractSyntaxTree(ParserOptions options) { }

        // The declarations in source order as (kind, name, line); "end" closes a module.
        public List<(string Kind, string Name, int Line)> ParseScript(string code, string source, bool isModule)
        {
            var tokens = Regex.Matches(code, @"\w+|\S").ToList();
            var tree = new List<(string Kind, string Name, int Line)>();
            int at = 0;
            string Peek() => at < tokens.Count ? tokens[at].Value : "";
            int Line() => code[..(at < tokens.Count ? tokens[at].Index : code.Length)].Count(c => c == '\n') + 1;
            // The next token when it is the one expected (null: any name); else parsing stops at its line.
            string Take(string expected)
            {
                string token = Peek();
                if (expected == null ? Regex.IsMatch(token, @"^[A-Za-z_]\w*$") : token == expected)
                {
                    at++;
                    return token;
                }
                int index = at < tokens.Count ? tokens[at].Index : code.Length;
                int column = index - (index == 0 ? 0 : code.LastIndexOf('\n', index - 1) + 1);
                throw new ParseError(token == "" ? "Unexpected end of input" : "Unexpected token " + token, source, index,
                    Position.From(Line(), column)).ToException();
            }

            while (at < tokens.Count)
            {
                int line = Line();
                Take("module");
                tree.Add(("module", Take(null), line));
                Take("{");
                while (Peek() != "}")
                {
                    line = Line();
                    string kind = Take(Peek() == "function" ? "function" : "method"), name = Take(null);
                    Take("(");
                    while (Peek() != ")")
                    {
                        Take(null);
                        if (Peek() != ")") Take(",");
                    }
                    Take(")");
                    Take("{");
                    Take("}");
                    tree.Add((kind, name, line));
                }
                line = Line();
                Take("}");
                tree.Add(("end", "", line));
            }
            return tree;
        }
    }

    public class AdhocScriptCompiler
    {
        public AdhocScriptCompiler(int version) { }

        // Each declaration becomes its instruction, on the line it stands on.
        public AdhocCodeFrame CompileScript(List<(string Kind, string Name, int Line)> tree, string source)
        {
            var symbols = new Dictionary<string, AdhocSymbol>();
            AdhocSymbol Symbol(string name) =>
                symbols.TryGetValue(name, out var symbol) ? symbol : symbols[name] = new AdhocSymbol(symbols.Count, name, false);
            var frame = new AdhocCodeFrame();
            foreach (var (kind, name, line) in tree)
            {
                frame.Instructions.Add(kind switch
                {
                    "module" => new InsModuleDefine { Path = { Symbol(name) }, LineNumber = line },
                    "method" => new InsMethodDefine { Name = Symbol(name), LineNumber = line },
                    "function" => new InsFunctionDefine { Name = Symbol(name), LineNumber = line },
                    _ => new InsLeaveScope { LineNumber = line },
                });
            }
            return frame;
        }
    }
}
