/*
 * Builds a JSON request for one of the native library's kit operations and turns the JSON answer
 * into a Report. Run puts the op name, the non-null options and the input paths into one
 * dictionary, serializes it and hands it to Native.mt_run. Native.Take copies and frees the answer
 * string, and Native.Answer throws if the answer holds an error object. The shorthand methods only
 * choose the op name and map their parameters to option keys through Opts. Version and SetLicence
 * call their own native entries directly.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Vallevel;

// Kit operations over PST files. Options go across as one JSON object;
// results come back as a Report.
public static class Kit {
    // Mirrors the library's exit codes.
    public const int BadRequest = 2;
    /// <summary>
    /// Native.Answer compares the exit code with this value to decide whether to throw
    /// LicenceRequiredException.
    /// </summary>
    public const int LicenceNeeded = 5;

    /// <summary>
    /// PstFile uses this code in the exception it throws itself when called after Dispose, without
    /// asking the library.
    /// </summary>
    public const int UnknownHandle = 6;

    /// <summary>The library's version string.</summary>
    public static string Version =>
        Marshal.PtrToStringUTF8(Native.mt_version()) ?? "";

    /// <summary>Store the licence key. Returns the licence the library reports.</summary>
    public static Licence SetLicence(string key) {
        // The key crosses as UTF-8. Take frees the returned string before Answer parses it, so the
        // memory is released even when Answer throws.
        int code = Native.mt_licence(key, out nint p);
        return Native.Answer<Licence>(code, Native.Take(p));
    }

    /// <summary>Run any kit operation: options as a JSON object (all optional;
    /// "op" picks the kind), results as a Report. A failure throws;
    /// `Report.Ok` covers success-and-warnings. `Kit.Merge`, `Kit.Inspect`
    /// and the rest are shorthand for common calls.</summary>
    public static Report Run(
        string op, IEnumerable<string> inputs,
        IDictionary<string, object?>? options = null) {
        // "op" is set first, so an options entry with the key "op" would replace it.
        var request = new Dictionary<string, object?> { ["op"] = op };
        // Null values are skipped, so the key is left out of the JSON object instead of being sent
        // as null.
        if (options != null)
            foreach (var kv in options.Where(kv => kv.Value != null))
                request[kv.Key] = kv.Value;
        // A single input goes as the string "input" and several go as the array "inputs"; with no
        // inputs neither key is sent. For example, Merge with two paths sends "inputs":[a,b].
        var list = inputs.ToList();
        if (list.Count == 1) request["input"] = list[0];
        else if (list.Count > 1) request["inputs"] = list;
        // Default serializer options are used here, so the keys go out exactly as written, not
        // through Native.Json's snake_case policy.
        var text = JsonSerializer.Serialize(request);
        // The exit code is kept on the Report. An answer that is not an error object still yields
        // a Report, whatever the code is.
        int code = Native.mt_run(text, out nint p);
        string json = Native.Take(p);
        var raw = Native.Answer<RawReport>(code, json);
        // Missing lists become empty ones and missing counts stay null. Each output object is
        // reduced to its path.
        return new Report {
            Code = code,
            Status = raw.Status ?? "",
            Warnings = raw.Warnings ?? new List<Issue>(),
            Errors = raw.Errors ?? new List<Issue>(),
            Outputs = (raw.Outputs ?? new List<RawOutput>()).Select(o => o.Path ?? "").ToList(),
            InputItems = raw.Counts?.InputItems,
            OutputItems = raw.Counts?.OutputItems,
            Json = json,
        };
    }

    /// <summary>
    /// Turns tuples into option entries and drops null values. For example, Repair with no output
    /// sends no "out" key.
    /// </summary>
    private static Dictionary<string, object?> Opts(params (string, object?)[] kv) =>
        kv.Where(x => x.Item2 != null).ToDictionary(x => x.Item1, x => x.Item2);

    public static Report Inspect(string path) => Run("inspect", new[] { path });

    public static Report Repair(string path, string? output = null) =>
        Run("repair", new[] { path }, Opts(("out", output)));

    public static Report Export(string path, string output, string format = "eml") =>
        Run("export", new[] { path }, Opts(("out", output), ("format", format)));

    public static Report Merge(
        IEnumerable<string> inputs, string output, string folders = "merge") =>
        Run("merge", inputs, Opts(("out", output), ("folders", folders)));

    public static Report Split(string path, string outputDir,
        IDictionary<string, object?>? options = null) {
        // Copying the options leaves the caller's dictionary unchanged when "out" is set.
        // outputDir overrides any "out" already given.
        var req = options == null
            ? new Dictionary<string, object?>()
            : new Dictionary<string, object?>(options);
        req["out"] = outputDir;
        return Run("split", new[] { path }, req);
    }

    public static Report Dedup(string path, string? output = null, string mode = "exact") =>
        Run("dedup", new[] { path }, Opts(("out", output), ("mode", mode)));

    public static Report Import(IEnumerable<string> inputs, string output) =>
        Run("import", inputs, Opts(("out", output)));

    public static Report Convert(string path, string output) =>
        Run("convert", new[] { path }, Opts(("out", output)));

    /// <summary>
    /// Matches the report JSON read with Native.Json's snake_case names. Every member is nullable,
    /// so absent fields come back as null.
    /// </summary>
    private sealed class RawReport {
        public string? Status { get; set; }
        public List<Issue>? Warnings { get; set; }
        public List<Issue>? Errors { get; set; }
        public List<RawOutput>? Outputs { get; set; }
        public RawCounts? Counts { get; set; }
    }

    private sealed class RawOutput { public string? Path { get; set; } }

    private sealed class RawCounts {
        public long? InputItems { get; set; }
        public long? OutputItems { get; set; }
    }
}
