/*
 * Runs Audit.Run over a folder holding a card PNG, a one-page PDF and a zero-byte PNG. It then
 * reads the result file, whose lines start with PASS or FAIL, and checks the exports in the _out
 * folder. Without the WPF desktop runtime the return code is not checked; instead, every FAIL line
 * must be a PDF/X step that could not load PresentationFramework.
 */
using ArtworkFixPro.Services;

namespace ArtworkFixPro.Tests;

public class AuditTests
{
    [Fact]
    public void Audit_ChecksFixesAndExportsEveryFile_AndRefusesAnEmptyOne()
    {
        string dir = Temp.Dir(), result = Path.Combine(dir, "audit.txt");
        Pictures.Write(Path.Combine(dir, "card.png"), 1050, 600, 300, Pictures.Blend);
        Pdfs.Make(Path.Combine(dir, "flyer.pdf"), "0 1 1 0 k 0 0 612 792 re f\n1 0 0 rg 100 100 200 200 re f\n");
        // A zero-byte file, which the audit must refuse with its empty-file message and report as
        // a pass.
        File.WriteAllBytes(Path.Combine(dir, "empty.png"), Array.Empty<byte>());

        int rc = Audit.Run(dir, result);

        var lines = File.ReadAllLines(result);
        var fails = lines.Where(l => l.StartsWith("FAIL")).ToList();
        // PDF/X files carry App.Version, and App is a WPF Application: where the Windows desktop
        // runtime is missing (these Linux runs) those steps cannot load, and only those.
        bool wpf = Type.GetType("System.Windows.Application, PresentationFramework") is not null;
        if (wpf) Assert.Equal(0, rc);
        else
        {
            Assert.NotEmpty(fails);
            Assert.All(fails, l => Assert.Matches(@"\| \S+: (export|strict) PDF/X-(4|1a:2001) .* \| FileNotFoundException: .*PresentationFramework", l));
        }
        Assert.Contains("PASS  empty.png | refused with a clear message: This file is empty (0 bytes).", lines.First(l => l.Contains("empty.png |")));
        // Four passing Smart Fix lines are expected across the flyer-letter and business-card
        // presets.
        Assert.Equal(4, lines.Count(l => l.StartsWith("PASS") && System.Text.RegularExpressions.Regex.IsMatch(l, @"\| (flyer-letter|business-card): smart fix \(")));
        foreach (var output in new[] { "card-business-card.pdf", "card-flyer-letter-proof.pdf", "card-business-card.jpg", "card-business-card.tif",
                                       "card-business-card.png", "flyer-flyer-letter-cmyk.pdf", "flyer-business-card-al-rotate-vec.pdf" })
            Assert.True(File.Exists(Path.Combine(dir, "_out", output)), output);
    }
}
