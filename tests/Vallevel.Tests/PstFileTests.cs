/*
 * Tests PstFile reading against two sample stores located through Data. They cover the store name
 * and size, folder lookup by short name or full path, paging and query filtering of message
 * summaries, the fields of one message, charset-aware HTML decoding, store-wide Search against
 * per-folder queries, attachment bytes against a reference file, and the error codes for bad input
 * and for use after Dispose. Messages are found by query and then addressed by Nid, which
 * summaries, Message, Attachment and Search share.
 */
using System.Runtime.CompilerServices;
using Vallevel;

namespace Vallevel.Tests;

static class Data {
    /// <summary>
    /// CallerFilePath is filled in at compile time with this source file's path, so files resolve
    /// to the data folder one level above the test project whatever the working directory.
    /// </summary>
    public static string Path(string name, [CallerFilePath] string src = "") =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(src)!, "..", "data", name);
    public static string Enron => Path("enron.pst");
    public static string Ost => Path("pstextractortest@outlook.com.ost");
}

public class PstFileTests {
    [Fact]
    public void OpenReadsStoreAndFolderTree() {
        using var pst = PstFile.Open(Data.Enron);
        Assert.Equal("Personal folders", pst.StoreName);
        Assert.Equal(new FileInfo(Data.Enron).Length, pst.Size);
        var personal = pst.Folder("personal");
        // A bare name matches regardless of case and returns the same Folder object as its full
        // slash-separated path.
        Assert.Same(personal, pst.Folder("Top of Personal Folders/lokay-m/MLOKAY (Non-Privileged)/Personal"));
        Assert.Equal(47, personal.Count);
        Assert.Contains(pst.Walk(), f => f.IsSearch);
        // An unknown folder throws KeyNotFoundException rather than VallevelException.
        Assert.Throws<KeyNotFoundException>(() => pst.Folder("Nowhere"));
    }

    [Fact]
    public void MessagesPagesAndFilters() {
        using var pst = PstFile.Open(Data.Enron);
        var folder = pst.Folder("TW-Commercial Group");
        var all = folder.Messages();
        Assert.Equal(folder.Count, all.Count);
        // The first two arguments act as offset and count, giving the same Nids as Skip(3).Take(5)
        // over the full list.
        Assert.Equal(all.Skip(3).Take(5).Select(s => s.Nid), folder.Messages(3, 5).Select(s => s.Nid));
        var hits = folder.Messages(query: "CAPACITY");
        Assert.NotEmpty(hits);
        // The query matches Subject or From ignoring case, and hits keep folder order.
        Assert.Equal(all.Where(s => s.Subject.Contains("capacity", StringComparison.OrdinalIgnoreCase)
            || s.From.Contains("capacity", StringComparison.OrdinalIgnoreCase)).Select(s => s.Nid), hits.Select(s => s.Nid));
    }

    [Fact]
    public void MessageHasPeopleDateAndBody() {
        using var pst = PstFile.Open(Data.Enron);
        var nid = pst.Folder("TW-Commercial Group").Messages(query: "New OBA's").Single().Nid;
        var m = pst.Message(nid);
        Assert.Equal("Lee  Dennis", m.From!.Name);
        Assert.Equal("Dennis.Lee@ENRON.com", m.From.Email);
        Assert.Equal(new[] { "Lindberg  Lorraine", "Watson  Kimberly" }, m.To.Select(p => p.Name));
        Assert.Single(m.Cc);
        // When is compared as a UTC instant.
        Assert.Equal(new DateTimeOffset(2001, 10, 22, 20, 6, 22, TimeSpan.Zero), m.When);
        Assert.StartsWith("The attached OBA's have been submitted", m.Body);
    }

    [Fact]
    public void HtmlIsDecodedInItsCharset() {
        using var pst = PstFile.Open(Data.Ost);
        var nid = pst.Folder("Inbox").Messages(query: "Welcome to your new Outlook.com").Single().Nid;
        // The dash survives only if the HTML bytes are decoded in their declared charset.
        Assert.Contains("organized, and productive—at work", pst.Message(nid).Html);
    }

    [Fact]
    public void SearchCoversEveryFolder() {
        using var pst = PstFile.Open(Data.Enron);
        // Only folders with hits are kept, and more than one must have them so Search is shown to
        // span folders.
        var perFolder = pst.Walk().Select(f => f.Messages(query: "Lee").Select(s => s.Nid).ToList()).Where(l => l.Count > 0).ToList();
        Assert.True(perFolder.Count > 1);
        Assert.Equal(perFolder.SelectMany(l => l).Order(), pst.Search("Lee").Select(s => s.Nid).Order());
    }

    [Fact]
    public void AttachmentHasNameAndBytes() {
        using var pst = PstFile.Open(Data.Ost);
        var nid = pst.Folder("Inbox").Messages(query: "pdf attachment").First(s => s.Subject == "pdf attachment").Nid;
        var info = pst.Message(nid).Attachments.Single();
        // Attachment takes the Nid and the Index from the summary and returns the name and bytes,
        // whose length must equal the reported Size.
        var (name, data) = pst.Attachment(nid, info.Index);
        Assert.Equal("Clinometer Usage.pdf", name);
        Assert.Equal(File.ReadAllBytes(Data.Path("attachments/Clinometer Usage.pdf")), data);
        Assert.Equal(data.Length, info.Size);
    }

    [Fact]
    public void FailuresThrow() {
        Assert.Equal(1, Assert.Throws<VallevelException>(() => PstFile.Open(Data.Path("attachments/text.txt"))).Code);
        // Opened without using so Dispose can be called partway through.
        var pst = PstFile.Open(Data.Enron);
        var folder = pst.Folder("Personal");
        // An absent Nid and an out-of-range attachment index both give code 1.
        Assert.Equal(1, Assert.Throws<VallevelException>(() => pst.Message(0xFFFFFF)).Code);
        Assert.Equal(1, Assert.Throws<VallevelException>(() => pst.Attachment(folder.Messages()[0].Nid, 99)).Code);
        pst.Dispose();
        // A Folder fetched before Dispose then fails with UnknownHandle, so folders stay tied to
        // the open file.
        Assert.Equal(Kit.UnknownHandle, Assert.Throws<VallevelException>(() => folder.Messages()).Code);
    }
}
