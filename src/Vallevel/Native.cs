/*
 * Declares the native library's C entry points and the two helpers every caller chains after them.
 * Take copies a UTF-8 string allocated by the library into managed memory and frees it with
 * mt_free. Answer parses that text, throws for an error object and otherwise deserializes it with
 * the snake_case options in Json. Callers run the native call, then Take, then Answer, in that
 * order.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevel;

// The whole C ABI. One DllImport per entry, no marshalling cleverness:
// the contract is JSON in, JSON out.
internal static class Native {
    // The native name: `libvallevel` on Linux/macOS, `vallevel` on Windows.
    private const string Lib = "vallevel";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint mt_version();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mt_licence(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, out nint licence);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mt_run(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string request, out nint report);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mt_open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out ulong handle, out nint folders);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mt_call(
        ulong handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string request, out nint result);

    /// <summary>
    /// Returns the attachment name and a byte buffer together with its length. The caller frees the
    /// buffer with mt_free_bytes, passing that same length.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mt_attachment(
        ulong handle, uint nid, uint index, out nint name, out nint bytes, out nuint len);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mt_close(ulong handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mt_free(nint p);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mt_free_bytes(nint p, nuint len);

    // Take a string the library allocated, copy it to managed memory, free it.
    internal static string Take(nint p) {
        // A null pointer gives an empty string, and Answer treats empty text as JSON null when it
        // checks for an error.
        if (p == nint.Zero) return "";
        try {
            return Marshal.PtrToStringUTF8(p) ?? "";
        } finally {
            // Freeing in finally releases the native string even if the UTF-8 conversion throws.
            mt_free(p);
        }
    }

    // An {"error":{...}} object throws; anything else is deserialized as T.
    internal static T Answer<T>(int code, string text) {
        using var doc = JsonDocument.Parse(text.Length == 0 ? "null" : text);
        if (doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("error", out var error)) {
            // A missing code or message becomes an empty string in the exception.
            string id = error.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            string message = error.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            // Only the numeric exit code chooses the exception type; the error's id string plays
            // no part.
            throw code == Kit.LicenceNeeded
                ? new LicenceRequiredException(code, id, message)
                : new VallevelException(code, id, message);
        }
        // Deserialization uses the original text with Json's naming policy.
        return JsonSerializer.Deserialize<T>(text, Json)!;
    }

    /// <summary>
    /// SnakeCaseLower maps StoreName to store_name and SizeBytes to size_bytes when answers are
    /// read. WhenWritingNull only matters when writing, and request serialization elsewhere does
    /// not use these options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
