using System.Runtime.InteropServices;
using System.Text.Json;

namespace Vallevel;

/// <summary>An open PST. Lazy underneath — a folder's messages are fetched a
/// page at a time. Dispose it.</summary>
public sealed class PstFile : IDisposable {
    private ulong _handle;

    public string StoreName { get; }
    public long Size { get; }
    public IReadOnlyList<Folder> Folders { get; }

    private PstFile(ulong handle, Overview o) {
        _handle = handle;
        StoreName = o.StoreName;
        Size = o.SizeBytes;
        Folders = o.Folders;
        // Sets each folder's back-reference and Path, which Folder.Messages and lookups rely on.
        foreach (var f in o.Folders) Link(f, "");
    }

    private void Link(Folder f, string parent) {
        f.Pst = this;
        // For example, "Top of Personal Folders" with child "Inbox" gives "Top of Personal
        // Folders/Inbox".
        f.Path = parent.Length == 0 ? f.Name : parent + "/" + f.Name;
        foreach (var s in f.Folders) Link(s, f.Path);
    }

    public static PstFile Open(string path) {
        int code = Native.mt_open(path, out ulong h, out nint p);
        return new PstFile(h, Native.Answer<Overview>(code, Native.Take(p)));
    }

    internal T Call<T>(Dictionary<string, object?> request) {
        // A handle of 0 marks a disposed file.
        if (_handle == 0) throw new VallevelException(Kit.UnknownHandle, "PST-U002", "this file is closed");
        var text = JsonSerializer.Serialize(request);
        int code = Native.mt_call(_handle, text, out nint p);
        return Native.Answer<T>(code, Native.Take(p));
    }

    /// <summary>All folders, top first, walking down the tree.</summary>
    public IEnumerable<Folder> Walk() {
        // Pushing in reverse makes pops come out in tree order: A[A1,A2], B walks as A, A1, A2, B.
        var stack = new Stack<Folder>(Folders.Reverse());
        while (stack.Count > 0) {
            var f = stack.Pop();
            yield return f;
            for (int i = f.Folders.Count - 1; i >= 0; i--) stack.Push(f.Folders[i]);
        }
    }

    /// <summary>The folder with this path (case-insensitive; "Inbox" matches
    /// "Top of Personal Folders/Inbox" too), else KeyNotFoundException.</summary>
    public Folder Folder(string path) =>
        Walk().FirstOrDefault(f =>
                 f.Path.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                 f.Path.EndsWith("/" + path, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException(path);

    /// <summary>One message, with what viewing it needs.</summary>
    public Message Message(uint nid) =>
        Call<Message>(new Dictionary<string, object?> { ["op"] = "message", ["nid"] = nid });

    /// <summary>Results across the whole store, up to `limit`.</summary>
    public IReadOnlyList<Summary> Search(string query, int limit = 100) =>
        Call<Page>(new Dictionary<string, object?> {
            ["op"] = "search", ["query"] = query, ["limit"] = limit,
        }).Items;

    /// <summary>One attachment: its file name and its bytes. The name is as the
    /// message declared it (path and all — do not write bytes to a path built
    /// from it); index as in Message.Attachments.</summary>
    public (string Name, byte[] Data) Attachment(uint nid, uint index) {
        if (_handle == 0) throw new VallevelException(Kit.UnknownHandle, "PST-U002", "this file is closed");
        int code = Native.mt_attachment(_handle, nid, index, out nint namep, out nint ptr, out nuint len);
        // The name is taken first so it is freed whatever happens next; the bytes are copied and
        // freed before Answer can throw.
        string name = Native.Take(namep);
        var data = Array.Empty<byte>();
        // A null data pointer yields an empty array.
        if (ptr != nint.Zero) {
            data = new byte[len];
            Marshal.Copy(ptr, data, 0, data.Length);
            Native.mt_free_bytes(ptr, len);
        }
        // The name text goes through Answer, so it is either a JSON string or an error object.
        return (Native.Answer<string>(code, name), data);
    }

    public void Dispose() {
        // Safe to call twice. The zeroed handle makes later Call and Attachment throw
        // UnknownHandle.
        if (_handle != 0) { Native.mt_close(_handle); _handle = 0; }
    }

    public override string ToString() => $"{StoreName} ({Folders.Count} folders)";
}
