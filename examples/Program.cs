// A caller of Vallevel: a PST's report, folders, and a look at one folder.
using Vallevel;

if (args.Length == 0) {
    Console.Error.WriteLine("usage: Example <file.pst> [folder]");
    return 1;
}
// Without a second argument the folder listed below is "Inbox"; exit code 1 above marks a missing
// PST path.
string path = args[0], name = args.Length > 1 ? args[1] : "Inbox";

Console.WriteLine($"Vallevel {Kit.Version}");
var report = Kit.Inspect(path);
Console.WriteLine($"inspect: {report.Status}, {report.InputItems} items");

using var pst = PstFile.Open(path);
Console.WriteLine($"{pst.StoreName}, {pst.Size} bytes");
foreach (var f in pst.Walk())
    Console.WriteLine($"  {f.Path}: {f.Count} ({f.Unread} unread)");

// At most ten summaries are fetched, and their Nid values are what Message takes below.
var first = pst.Folder(name).Messages(limit: 10);
Console.WriteLine($"\n{name}:");
foreach (var s in first)
    Console.WriteLine($"  {s.When:yyyy-MM-dd HH:mm}  {s.From}  {s.Subject}");
// An empty folder ends the run with success here, before first[0] is read.
if (first.Count == 0) return 0;

var m = pst.Message(first[0].Nid);
Console.WriteLine($"\n{m.Subject}");
Console.WriteLine($"To: {string.Join(", ", m.To.Select(p => p.Name))}");
if (m.Cc.Count > 0) Console.WriteLine($"Cc: {string.Join(", ", m.Cc.Select(p => p.Name))}");
// A null Body counts as empty; only the first five non-blank lines are shown, each with trailing
// whitespace such as a '\r' left by splitting on '\n' removed.
foreach (var line in (m.Body ?? "").Split('\n').Where(l => l.Trim().Length > 0).Take(5))
    Console.WriteLine($"  {line.TrimEnd()}");
foreach (var a in m.Attachments)
    Console.WriteLine($"Attachment: {a.Filename} ({a.Size} bytes)");
return 0;
