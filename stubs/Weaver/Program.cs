// Stand-in for Mirror's weaver. Mirror names the server side of a command UserCode_Cmd_X__Types,
// which C# cannot spell. The stand-ins write such a body as UserCode_Cmd_X; this step appends the
// parameter types (UserCode_Cmd_X__Int32[]__Int32[]) in the built assembly, so that the plug-in's
// patches find it under the weaved name. Calls inside the assembly follow the renamed method.
using System.IO;
using System.Linq;
using Mono.Cecil;

string path = args[0];
string pdb = Path.ChangeExtension(path, ".pdb");
bool symbols = File.Exists(pdb);
var reader = new ReaderParameters { ReadSymbols = symbols };
if (symbols)
    reader.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));

using var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), reader);
var bodies = module.Types
    .SelectMany(t => t.Methods)
    .Where(m => m.Name.StartsWith("UserCode_") && !m.Name.Contains("__"))
    .ToList();
if (bodies.Count == 0)
    return;

foreach (MethodDefinition method in bodies)
    method.Name += string.Concat(method.Parameters.Select(p => "__" + p.ParameterType.Name));

module.Write(path, new WriterParameters { WriteSymbols = symbols });
