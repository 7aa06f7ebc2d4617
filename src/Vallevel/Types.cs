/*
 * Holds the types the library's JSON answers deserialize into through Native.Json's snake_case
 * policy, plus the exceptions that Native.Answer throws. Report is filled in by Kit.Run rather
 * than deserialized directly. Folder.Messages pages through PstFile.Call, and Message.Html decodes
 * the base64 HTML body using its declared charset. Summary and Message both turn Unix-second dates
 * into DateTimeOffset values.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace Vallevel;

public class VallevelException : Exception {
    /// <summary>
    /// Code is the native exit code, and Id is the "code" string from the error object.
    /// </summary>
    public int Code { get; }
    public string Id { get; }

    public VallevelException(int code, string id, string message) : base(message) {
        Code = code;
        Id = id;
    }
}

// Exit code 5 — the action needs a licence.
public sealed class LicenceRequiredException : VallevelException {
    /// <summary>
    /// Catching VallevelException also catches this, since it derives from it.
    /// </summary>
    public LicenceRequiredException(int code, string id, string message)
        : base(code, id, message) { }
}

/// <summary>The stored licence, as the library reports it.</summary>
public sealed class Licence {
    public string Tier { get; set; } = "";
    public string Licensee { get; set; } = "";
    public string KeyId { get; set; } = "";

    /// <summary>
    /// Expires is nullable; the other string members default to empty strings.
    /// </summary>
    public string? Expires { get; set; }
    public string UpdatesUntil { get; set; } = "";
}

public sealed class Issue {
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";

    public string? Item { get; set; }
}

/// <summary>A kit operation, as the library reports it. `Ok` matches the exit codes:
/// success or warnings.</summary>
public sealed class Report {
    public Report() { }
    public int Code { get; internal set; }
    public string Status { get; internal set; } = "";
    public IReadOnlyList<Issue> Warnings { get; internal set; } = Array.Empty<Issue>();
    public IReadOnlyList<Issue> Errors { get; internal set; } = Array.Empty<Issue>();
    public IReadOnlyList<string> Outputs { get; internal set; } = Array.Empty<string>();
    public long? InputItems { get; internal set; }
    public long? OutputItems { get; internal set; }

    // The raw report JSON.
    public string Json { get; internal set; } = "";
    /// <summary>
    /// Exit codes 0 and 3 count as success. Any other code gives false, even when Kit.Run returned
    /// a Report instead of throwing.
    /// </summary>
    public bool Ok => Code is 0 or 3;
    public override string ToString() => $"{Status} (exit {Code})";
}

public sealed class Summary {
    public uint Nid { get; set; }
    public string Subject { get; set; } = "";
    public string From { get; set; } = "";

    // Seconds from 1970-01-01 UTC.
    [JsonPropertyName("date")] public long? DateSeconds { get; set; }

    public long Size { get; set; }
    public bool Read { get; set; }

    /// <summary>
    /// The explicit name maps the JSON boolean "attachments" here, overriding the snake_case
    /// policy.
    /// </summary>
    [JsonPropertyName("attachments")] public bool HasAttachments { get; set; }

    /// <summary>
    /// A missing date stays null. For example, 86400 seconds becomes 1970-01-02 00:00 UTC.
    /// </summary>
    public DateTimeOffset? When =>
        DateSeconds is { } s ? DateTimeOffset.FromUnixTimeSeconds(s) : null;
}

public sealed class Person {
    public string Name { get; set; } = "";
    public string? Email { get; set; }
}

public sealed class AttachmentInfo {
    public uint Index { get; set; }
    public string Filename { get; set; } = "";
    public string? Mime { get; set; }
    public long Size { get; set; }
}

public sealed class Message {
    /// <summary>
    /// The static constructor runs once, before the first use of Message, so the code-page
    /// encodings are registered before Html looks up a charset.
    /// </summary>
    static Message() {
        // code pages such as windows-1250 live here (.NET Core).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
    public uint Nid { get; set; }
    public string Class { get; set; } = "";
    public string Subject { get; set; } = "";
    public Person? From { get; set; }
    public List<Person> To { get; set; } = new();
    public List<Person> Cc { get; set; } = new();
    public List<Person> Bcc { get; set; } = new();

    // Seconds from 1970-01-01 UTC.
    [JsonPropertyName("date")] public long? DateSeconds { get; set; }

    public string? Body { get; set; }

    // The HTML body, base64 bytes in `HtmlCharset`; `Html` decodes them.
    public string? HtmlBase64 { get; set; }
    /// <summary>
    /// A null charset makes Html decode as utf-8.
    /// </summary>
    public string? HtmlCharset { get; set; }

    public List<AttachmentInfo> Attachments { get; set; } = new();

    public DateTimeOffset? When =>
        DateSeconds is { } s ? DateTimeOffset.FromUnixTimeSeconds(s) : null;

    /// <summary>The HTML body, or null when the message has none.</summary>
    public string? Html {
        get {
            if (HtmlBase64 == null) return null;
            // FromBase64String throws FormatException on invalid base64, which is not caught here.
            // The catch below only covers the charset lookup.
            byte[] bytes = Convert.FromBase64String(HtmlBase64);
            try {
                // An unknown charset name makes GetEncoding throw ArgumentException, and decoding
                // then falls back to UTF-8.
                return Encoding.GetEncoding(HtmlCharset ?? "utf-8").GetString(bytes);
            } catch (ArgumentException) {
                return Encoding.UTF8.GetString(bytes);
            }
        }
    }
}

public sealed class Folder {
    /// <summary>
    /// PstFile sets this after opening the file. Messages needs it to reach PstFile.Call.
    /// </summary>
    internal PstFile? Pst;
    public uint Nid { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// PstFile builds this from the parent path and the name, joined with "/".
    /// </summary>
    public string Path { get; internal set; } = "";
    public long Count { get; set; }
    public long Unread { get; set; }

    [JsonPropertyName("search")] public bool IsSearch { get; set; }
    public List<Folder> Folders { get; set; } = new();

    /// <summary>Up to `limit` summaries from `offset`, 0 = all — fetched
    /// 500 at a time.</summary>
    public IReadOnlyList<Summary> Messages(int offset = 0, int limit = 0, string query = "") {
        var all = new List<Summary>();
        while (true) {
            // The chunk is never more than 500. With limit 1200 the requests ask for 500, 500 and
            // then 200; with limit 0 each asks for 500.
            int chunk = limit > 0 ? Math.Min(500, limit - all.Count) : 500;
            var page = Pst!.Call<Page>(new Dictionary<string, object?> {
                ["op"] = "page", ["folder"] = Nid, ["offset"] = offset,
                ["limit"] = chunk, ["query"] = query,
            });
            all.AddRange(page.Items);
            // The offset moves on by the number of items actually received, not by the size
            // requested.
            offset += page.Items.Count;
            // Stops on an empty page, when the offset reaches the total matched, or when the limit
            // is met. For example, with 730 matched and limit 0, pages of 500 and 230 bring the
            // offset to 730 and the loop stops.
            if (page.Items.Count == 0 || offset >= page.Matched || (limit > 0 && all.Count >= limit))
                break;
        }
        return all;
    }

    public override string ToString() => $"{Path} ({Count})";
}

/// <summary>
/// Matched counts every match for the query, while Items holds only this page.
/// </summary>
internal sealed class Page {
    public int Matched { get; set; }
    public List<Summary> Items { get; set; } = new();
}

/// <summary>
/// This is the answer to mt_open. Its folders arrive as a nested tree.
/// </summary>
internal sealed class Overview {
    public string StoreName { get; set; } = "";
    public long SizeBytes { get; set; }
    public List<Folder> Folders { get; set; } = new();
}
