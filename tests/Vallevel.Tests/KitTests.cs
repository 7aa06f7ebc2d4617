/*
 * Exercises the Kit entry points against the sample stores: the version string, licence handling,
 * inspection counts, export to one .eml per message, the licence gate on every writing operation,
 * and the error codes for bad input. Several tests cross-check a Kit report with what PstFile
 * reads from the same file, so both views of a store must agree on message counts and Nid values.
 */
using Vallevel;

namespace Vallevel.Tests;

public class KitTests {
    [Fact]
    public void VersionNamesTheReader() => Assert.Contains("libpff", Kit.Version);

    [Fact]
    public void SetLicenceIsRefused() {
        // A non-empty key still throws LicenceRequiredException carrying LicenceNeeded, while an
        // empty key is rejected as BadRequest.
        Assert.Equal(Kit.LicenceNeeded, Assert.Throws<LicenceRequiredException>(() => Kit.SetLicence("VALLEVEL-KEY")).Code);
        Assert.Equal(Kit.BadRequest, Assert.Throws<VallevelException>(() => Kit.SetLicence("")).Code);
    }

    [Fact]
    public void InspectCountsEveryMessage() {
        using var pst = PstFile.Open(Data.Enron);
        var report = Kit.Inspect(Data.Enron);
        Assert.True(report.Ok);
        // InputItems must equal the sum of Count over every folder Walk yields, search folders
        // included.
        Assert.Equal(pst.Walk().Sum(f => f.Count), report.InputItems);
    }

    [Fact]
    public void ExportWritesOneEmlPerMessage() {
        // A random name under the temp directory gives each run a fresh output folder, which
        // finally removes even when an assertion fails.
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try {
            var report = Kit.Export(Data.Enron, dir);
            Assert.True(report.Ok);
            Assert.Equal(report.InputItems, report.OutputItems);
            // Outputs must list exactly the files written to dir; both sides are sorted so their
            // order does not matter.
            Assert.Equal(Directory.GetFiles(dir).Order(), report.Outputs.Order());
            Assert.Equal(report.InputItems, report.Outputs.Count);
            using var pst = PstFile.Open(Data.Enron);
            var nid = pst.Search("New OBA's").Single().Nid;
            // Each file is named by its message's Nid, and headers end with CRLF.
            Assert.Contains("\r\nSubject: New OBA's\r\n", File.ReadAllText(Path.Combine(dir, $"{nid}.eml")));
        } finally {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void WritingOpsNeedALicence() {
        var dir = Path.GetTempPath();
        var ops = new Func<Report>[] {
            () => Kit.Repair(Data.Enron), () => Kit.Merge(new[] { Data.Enron, Data.Ost }, dir + "m.pst"),
            () => Kit.Split(Data.Enron, dir), () => Kit.Dedup(Data.Enron),
            () => Kit.Import(new[] { Data.Path("attachments/text.txt") }, dir + "i.pst"),
            () => Kit.Convert(Data.Ost, dir + "c.pst"),
        };
        // Each writing operation must throw LicenceRequiredException carrying LicenceNeeded.
        Assert.All(ops, op => Assert.Equal(Kit.LicenceNeeded, Assert.Throws<LicenceRequiredException>(op).Code));
    }

    [Fact]
    public void RunFailures() {
        // A file that is not a store gives code 1, while an unknown format, missing inputs or an
        // unknown command give BadRequest.
        Assert.Equal(1, Assert.Throws<VallevelException>(() => Kit.Inspect(Data.Path("attachments/text.txt"))).Code);
        Assert.Equal(Kit.BadRequest, Assert.Throws<VallevelException>(() => Kit.Export(Data.Enron, Path.GetTempPath(), "mbox")).Code);
        Assert.Equal(Kit.BadRequest, Assert.Throws<VallevelException>(() => Kit.Run("inspect", Array.Empty<string>())).Code);
        Assert.Equal(Kit.BadRequest, Assert.Throws<VallevelException>(() => Kit.Run("shred", new[] { Data.Enron })).Code);
    }
}
