// Lists every compile error of a project, method bodies included, even where declarations have
// errors (csc stops at declaration errors and hides the rest). Driven by allerr.py.
// Usage: allerr <target obj dir> [<extra obj dir>...] [--exclude-ref name.dll] [--filter text]
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
var dirs = new List<string>(); var exclude = new List<string>(); string filter = null;
for (int i = 0; i < args.Length; i++) {
  if (args[i] == "--exclude-ref") exclude.Add(args[++i]);
  else if (args[i] == "--filter") filter = args[++i];
  else dirs.Add(args[i]);
}
List<string> Lines(string d, string f) => File.Exists(Path.Combine(d, f)) ? File.ReadAllLines(Path.Combine(d, f)).Select(l => l.Trim()).Where(l => l != "").ToList() : new List<string>();
var refs = dirs.SelectMany(d => Lines(d, "allerr.refs")).Where(r => !exclude.Contains(Path.GetFileName(r)))
  .GroupBy(r => Path.GetFileName(r)).Select(g => MetadataReference.CreateFromFile(g.First())).ToList();
var defs = Lines(dirs[0], "allerr.defs").SelectMany(l => l.Split(';')).Where(d => d != "" && !d.Contains(' ')).ToList();
var po = new CSharpParseOptions(LanguageVersion.Preview, preprocessorSymbols: defs);
IEnumerable<string> Srcs(string d) {
  var gen = Path.Combine(d, "generated");
  return Lines(d, "allerr.srcs").Concat(Directory.Exists(gen) ? Directory.GetFiles(gen, "*.cs", SearchOption.AllDirectories) : new string[0]);
}
var target = new HashSet<string>(Srcs(dirs[0]));
var all = dirs.SelectMany(Srcs).Distinct().ToList();
var trees = all.AsParallel().Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), po, f)).ToList();
var opt = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true, nullableContextOptions: NullableContextOptions.Disable, warningLevel: 0);
var comp = CSharpCompilation.Create("x", trees, refs, opt);
var diags = trees.Where(t => target.Contains(t.FilePath) && (filter == null || t.FilePath.Contains(filter))).AsParallel()
  .SelectMany(t => comp.GetSemanticModel(t).GetDiagnostics()).Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
foreach (var d in diags.OrderBy(d => d.Location.SourceTree?.FilePath).ThenBy(d => d.Location.SourceSpan.Start)) {
  var ls = d.Location.GetLineSpan();
  Console.WriteLine($"{ls.Path}({ls.StartLinePosition.Line + 1},{ls.StartLinePosition.Character + 1}): error {d.Id}: {d.GetMessage()}");
}
Console.Error.WriteLine($"{diags.Count} errors");
