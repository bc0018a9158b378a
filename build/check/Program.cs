// Usage: dotnet run --project build/check -- <src dir> <out list> <stand-in and package dlls, ;-separated>
// Env DUMP=<file>: every error of round 1 (and DUMP.N of round N); ONEROUND=1: stop after round 1;
// ONLY=<regex>: check the bodies of the matching files alone (paths relative to the src dir).
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Collections.Concurrent;
// args: srcdir outlist refs(;-sep)  -> rewrites outlist: for-good entries kept, failing files "does not compile yet"
var src = args[0]; var outp = args[1];
var refs = args[2].Split(';', StringSplitOptions.RemoveEmptyEntries);
const string pending = "does not compile yet";
var entries = new Dictionary<string, string>();
// Each line is a path, a tab and a value; lines without a tab or marked pending are dropped, so
// pending files are checked again.
foreach (var line in File.ReadAllLines(outp)) { var i = line.IndexOf('\t'); if (i > 0 && line[(i + 1)..] != pending) entries[line[..i]] = line[(i + 1)..]; }
// The running runtime's platform assemblies serve as references, together with the given dlls.
var tpa = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator);
var mrefs = tpa.Concat(refs).Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
string Rel(string f) => Path.GetRelativePath(src, f).Replace('\\', '/');
// Files already listed with a kept value are left out; the obj and bin filters match forward
// slashes only.
var files = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Where(f => !f.Contains("/obj/") && !f.Contains("/bin/") && !entries.ContainsKey(Rel(f))).ToArray();
var opts = new CSharpParseOptions(LanguageVersion.Preview);
var trees = files.AsParallel().Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), opts, f)).ToList();
var noWarn = "CS0162;CS0168;CS0169;CS0219;CS0414;CS0649;CS0618;CS0612;CS0067;CS0108;CS0114;CS8321;CS1998;CS0252;CS0253;CS0660;CS0661;CS0472;CS0164;CS0183;CS0184;CS0665;CS1717;CS0429;CS0728;CS4014".Split(';');
var copts = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true, nullableContextOptions: NullableContextOptions.Disable)
    .WithSpecificDiagnosticOptions(noWarn.ToDictionary(x => x, x => ReportDiagnostic.Suppress));
var comp = CSharpCompilation.Create("PassiveTree", trees, mrefs, copts);
var dump = Environment.GetEnvironmentVariable("DUMP") is string dp ? new ConcurrentBag<string>() : null;
for (int round = 1; ; round++)
{
    var bad = new ConcurrentDictionary<string, string>();
    var only = Environment.GetEnvironmentVariable("ONLY") is string o ? new System.Text.RegularExpressions.Regex(o) : null;
    // ONLY narrows this per-file check; the declaration check below still covers every tree.
    Parallel.ForEach(comp.SyntaxTrees.Where(t => only == null || only.IsMatch(Rel(t.FilePath))), new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, t =>
    {
        var m = comp.GetSemanticModel(t);
        foreach (var d in m.GetDiagnostics())
            if (d.Severity == DiagnosticSeverity.Error) { bad.TryAdd(t.FilePath, d.ToString()); if (dump == null) break; dump.Add(d.ToString()); }
    });
    // Errors with no source tree cannot be charged to a file, so they are skipped.
    foreach (var d in comp.GetDeclarationDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error && d.Location.SourceTree != null))
        bad.TryAdd(d.Location.SourceTree.FilePath, d.ToString());
    // Round 1 writes the DUMP file itself; round N writes DUMP.N.
    if (dump != null) { File.WriteAllLines(Environment.GetEnvironmentVariable("DUMP") + (round > 1 ? "." + round : ""), dump.Distinct().OrderBy(x => x)); dump = new ConcurrentBag<string>(); }
    Console.WriteLine($"round {round}: {bad.Count} files with errors; {comp.SyntaxTrees.Count()} in");
    if (bad.IsEmpty || Environment.GetEnvironmentVariable("ONEROUND") != null) break;
    foreach (var f in bad.Keys) entries[Rel(f)] = pending;
    // Dropping failing trees can break files that used their types, so the loop repeats. For
    // example, if A fails in round 1 and B uses a type from A, B fails in round 2.
    comp = comp.RemoveSyntaxTrees(comp.SyntaxTrees.Where(t => bad.ContainsKey(t.FilePath)));
}
// The list is sorted by path, ignoring case, and failing files are written with the pending value.
File.WriteAllLines(outp, entries.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).Select(e => e.Key + "\t" + e.Value));
Console.WriteLine($"clean: {entries.Count} out");
