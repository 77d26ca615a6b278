/*
 * Drives BatchService.Run with each BatchFix over a PNG, a two-page PDF and a JPEG, and
 * HotFolderService over a watched input folder. Batch runs give one result per page, merge a PDF's
 * pages into one output, write batch-report.csv and never overwrite an earlier output. The hot
 * folder moves handled files into its processed or failed folders, leaves non-artwork where it is
 * and stops watching once disposed.
 */
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Tests;

public class BatchTests
{
    static ProductPreset Card => PresetService.BuiltIn().First(p => p.Id == "business-card");

    [Fact]
    public void Batch_FixesExportsMergesPagesAndReports_ForEachKindOfFix()
    {
        string dir = Temp.Dir(), output = Path.Combine(dir, "out");
        var files = new[]
        {
            Pictures.Write(Path.Combine(dir, "card.png"), 1050, 600, 300, Pictures.Blend),
            Pdfs.Make(Path.Combine(dir, "two.pdf"), "0 1 1 0 k 0 0 252 144 re f\n", pages: 2, w: 252, h: 144),
            Pictures.Write(Path.Combine(dir, "photo.jpg"), 700, 400, 200, Pictures.Blend),
        };
        // Options for the three runs differ only in the fix, and all of them write into the same
        // output folder.
        BatchOptions With(BatchFix fix) => new() { Preset = Card, Fix = fix, BleedMode = BleedMode.Mirror, OutputFolder = output,
            Export = new PdfExportOptions { CropMarks = true, TrialWatermark = true } };

        var smart = BatchService.Run(files, With(BatchFix.SmartFix));
        string report = File.ReadAllText(Path.Combine(output, "batch-report.csv"));
        var fill = BatchService.Run(files, With(BatchFix.FillAndCrop));
        var check = BatchService.Run(files, With(BatchFix.CheckOnly));

        // Four results: one for card.png, one for each page of two.pdf and one for photo.jpg.
        Assert.Equal(4, smart.Count);
        Assert.All(smart, r => Assert.False(r.Failed, r.Result));
        Assert.Equal(new[] { "card-print-ready.pdf", "two-print-ready.pdf", "two-print-ready.pdf", "photo-print-ready.pdf" }, smart.Select(r => r.Output));
        using (var merged = PdfReader.Open(Path.Combine(output, "two-print-ready.pdf"), PdfDocumentOpenMode.Import))
            Assert.Equal(2, merged.PageCount);
        Assert.StartsWith("file,page,pages,score,level,issues,result,output", report.TrimStart('\uFEFF'));
        // Five lines: the header plus one row per result. The leading byte-order mark is trimmed
        // before the header check.
        Assert.Equal(5, report.Trim().Split('\n').Length);
        Assert.Contains("\"two.pdf\",2,2,", report);
        Assert.All(fill, r => Assert.StartsWith("fixed", r.Result));
        // card-print-ready.pdf already exists from the Smart Fix run, so the second run writes a
        // numbered name instead.
        Assert.Equal("card-print-ready-2.pdf", fill[0].Output);
        Assert.All(check, r => Assert.Equal("checked only", r.Result));
        Assert.All(check, r => Assert.Equal("", r.Output));
        // Smart Fix wrote three PDFs and Fill and Crop three more, while Check Only writes none.
        Assert.Equal(6, Directory.GetFiles(output, "*.pdf").Length);
    }

    [Fact]
    public void HotFolder_ProcessesADroppedFile_SetsAsideABrokenOne_AndStopsOnDispose()
    {
        string dir = Temp.Dir(), input = Path.Combine(dir, "in"), output = Path.Combine(dir, "out");
        var log = new List<string>();
        // HotFolderWindow's "Extend bleed".
        var template = new BatchOptions { Preset = Card, Fix = BatchFix.SmartFix, BleedMode = BleedMode.Mirror, AllPages = true, OutputFolder = output,
            Export = new PdfExportOptions { CropMarks = true } };
        // The callback locks the list because the service may call it from a thread other than the
        // test's.
        var svc = new HotFolderService(input, output, template, m => { lock (log) log.Add(m); });
        svc.Start(1);
        try
        {
            Pictures.Write(Path.Combine(input, "card.png"), 1050, 600, 300, Pictures.Blend);
            File.WriteAllText(Path.Combine(input, "broken.jpg"), "this is not a picture");
            File.WriteAllText(Path.Combine(input, "notes.txt"), "not artwork");
            // Polls every 250 ms, for up to 15 s, until card.png and broken.jpg have both been
            // counted. notes.txt is not artwork and counts as neither.
            for (int i = 0; i < 60 && svc.ProcessedCount + svc.FailedCount < 2; i++) Thread.Sleep(250);
        }
        finally { svc.Dispose(); }
        // A file dropped after Dispose and given 2.5 s must stay untouched in the input folder.
        Thread.Sleep(300);
        Pictures.Write(Path.Combine(input, "late.png"), 300, 200, 100, Pictures.Blend);
        Thread.Sleep(2500);

        Assert.Equal((1, 1), (svc.ProcessedCount, svc.FailedCount));
        Assert.True(File.Exists(Path.Combine(output, "card-print-ready.pdf")));
        Assert.True(File.Exists(Path.Combine(svc.ProcessedDir, "card.png")));
        Assert.True(File.Exists(Path.Combine(svc.FailedDir, "broken.jpg")));
        // A failed file gets a note beside it, named after it with .txt added, holding the
        // failure.
        Assert.Contains("FAILED", File.ReadAllText(Path.Combine(svc.FailedDir, "broken.jpg.txt")));
        Assert.True(File.Exists(Path.Combine(input, "notes.txt")));
        Assert.True(File.Exists(Path.Combine(input, "late.png")));
        // The hot folder log holds three lines for the two files handled.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(output, "hot-folder-log.csv")).Length);
        // An output folder that equals the input folder must be refused.
        Assert.Throws<ArgumentException>(() => new HotFolderService(input, input, template, _ => { }));
    }
}
