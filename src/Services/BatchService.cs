/*
 * Runs preflight, fix and print-ready PDF export over a list of files, one page at a time, and
 * records one BatchRow per page. The pages of a file are exported to numbered PDFs in a private
 * temp folder and then joined into one output PDF per file with PdfSharp. Rows track each page
 * through checking, fixing, export and joining, and are finally written as a CSV report. The temp
 * folder is removed in a finally block, including on cancellation or error.
 */
using System.Globalization;
using ArtworkFixPro.Models;

namespace ArtworkFixPro.Services;

/// <summary>
/// Settings for one batch run, read by every page of every file.
/// </summary>
public sealed class BatchOptions
{
    public required ProductPreset Preset { get; init; }
    /// <summary>
    /// CheckOnly stops after preflight, SmartFix runs SmartFix, and any other value runs BestFit.
    /// </summary>
    public BatchFix Fix { get; init; }
    public BleedMode BleedMode { get; init; }
    public PdfExportOptions Export { get; init; } = new();
    public bool AllPages { get; init; } = true;
    /// <summary>
    /// Must be set by the caller, because Directory.CreateDirectory rejects an empty path.
    /// </summary>
    public string OutputFolder { get; init; } = "";
    public bool WriteReport { get; init; } = true;
}

/// <summary>
/// One row per page processed. Score, Level and Issues hold the pre-fix values for check-only pages
/// and the post-fix values otherwise.
/// </summary>
public sealed class BatchRow
{
    public string File { get; init; } = "";
    public int Page { get; init; }
    public int Pages { get; init; }
    public int Score { get; set; }
    /// <summary>
    /// Stays empty until the file's pages are joined, and stays empty for failed or check-only
    /// pages.
    /// </summary>
    public string Output { get; set; } = "";
    public string Level { get; set; } = "";
    public string Issues { get; set; } = "";
    public string Result { get; set; } = "";
    public bool Failed { get; set; }
}

public static class BatchService
{
    /// <summary>
    /// Processes every given file (all pages) and writes one print-ready PDF per file plus
    /// a single CSV report.
    /// </summary>
    public static List<BatchRow> Run(IReadOnlyList<string> files, BatchOptions o,
        Action<int, int, string>? progress = null, CancellationToken cancel = default)
    {
        var rows = new List<BatchRow>();
        Directory.CreateDirectory(o.OutputFolder);
        // The name is a random 8-hex-digit suffix, so concurrent or repeated runs never share a
        // working folder.
        var work = Path.Combine(SettingsService.TempDir, "batch-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            for (int f = 0; f < files.Count; f++)
            {
                // Cancellation throws out of Run: the partly built rows are not returned and no
                // report is written, but the temp folder is still deleted.
                cancel.ThrowIfCancellationRequested();
                var file = files[f];
                var stem = Path.GetFileNameWithoutExtension(file);
                // Reported before each file with its zero-based index, and once more with (count,
                // count, "done") at the end.
                progress?.Invoke(f, files.Count, Path.GetFileName(file) ?? "");

                int pages = 1;
                // Counting is best effort: a file whose pages can't be counted is still tried as a
                // single page. A count of 0 yields no rows for that file.
                try { pages = o.AllPages ? ImageLoader.CountPages(file) : 1; } catch { pages = 1; }

                var pdfs = new List<string>();
                for (int p = 0; p < pages; p++)
                {
                    cancel.ThrowIfCancellationRequested();
                    var row = new BatchRow { File = Path.GetFileName(file), Page = p + 1, Pages = pages };
                    rows.Add(row);
                    try
                    {
                        using var doc = ArtworkDocument.Load(file, p);
                        var before = PreflightService.Analyze(doc, o.Preset);
                        row.Score = before.Score; row.Level = before.LevelLabel;
                        // Issues of Intentional severity are left out of the report text.
                        row.Issues = string.Join("; ", before.Issues.Where(i => i.Severity != IssueSeverity.Intentional)
                                                                     .Select(i => i.Title));
                        if (o.Fix == BatchFix.CheckOnly)
                        { row.Result = "checked only"; continue; }

                        if (o.Fix == BatchFix.SmartFix) doc.SmartFix(o.Preset, o.BleedMode);
                        else doc.BestFit(o.Preset, o.BleedMode);

                        var after = PreflightService.Analyze(doc, o.Preset);
                        row.Score = after.Score; row.Level = after.LevelLabel;
                        row.Issues = string.Join("; ", after.Issues.Where(i => i.Severity != IssueSeverity.Intentional)
                                                                   .Select(i => i.Title));

                        // The zero-padded file and page indexes keep every partial name distinct,
                        // for example file 3, page 12 gives "003-011.pdf".
                        var partial = Path.Combine(work, $"{f:000}-{p:000}.pdf");
                        var exp = CloneOptions(o.Export);
                        exp.JobName = stem;
                        // Only a page whose export succeeded is added to pdfs. A failed page is
                        // left out of the joined PDF while the other pages still go through.
                        var res = ExportService.ExportPdf(doc, o.Preset, partial, exp);
                        pdfs.Add(partial);
                        // For example, no PDF/X standard, vector kept and CMYK colour give "fixed,
                        // vector kept, CMYK".
                        row.Result = "fixed"
                                   + (res.Standard != PdfStandard.None ? ", " + PdfXChecker.Name(res.Standard) : "")
                                   + (res.UsedVector ? ", vector kept" : doc.Vector is not null && exp.Standard != PdfStandard.None ? ", exported as a picture for PDF/X" : "")
                                   + (res.ColorUsed == "CMYK" ? ", CMYK" : "");
                    }
                    catch (Exception ex)
                    {
                        row.Failed = true;
                        row.Result = "FAILED: " + ex.Message;
                    }
                }

                // A multi-page file becomes ONE print-ready PDF with all its pages.
                if (pdfs.Count > 0)
                {
                    // Never overwrites an existing output; a second "logo" gets
                    // "logo-print-ready-2.pdf".
                    var target = UniquePath(o.OutputFolder, stem + "-print-ready", ".pdf");
                    try
                    {
                        MergePdfs(pdfs, target);
                        // Matching on file name alone would also hit rows of an earlier file with
                        // the same name, so rows that already have an Output are skipped.
                        foreach (var r in rows.Where(r => r.File == Path.GetFileName(file) && string.IsNullOrEmpty(r.Output) && !r.Failed))
                            r.Output = Path.GetFileName(target);
                    }
                    catch (Exception ex)
                    {
                        // If joining fails, every non-failed page of this file is marked failed,
                        // since no output exists for any of them. Rows of an earlier same-named file
                        // already hold their output.
                        foreach (var r in rows.Where(r => r.File == Path.GetFileName(file) && string.IsNullOrEmpty(r.Output) && !r.Failed))
                        { r.Failed = true; r.Result = "FAILED to join pages: " + ex.Message; }
                    }
                }
            }
            progress?.Invoke(files.Count, files.Count, "done");

            // The report covers every row, failed ones included, and is only written when the loop
            // finished without throwing.
            if (o.WriteReport) WriteReport(rows, o);
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { /* temp cleanup, best effort */ }
        }
        return rows;
    }

    /// <summary>A copy per page, so setting the job name leaves the caller's options alone.</summary>
    private static PdfExportOptions CloneOptions(PdfExportOptions e) => new()
    {
        CropMarks = e.CropMarks, RegistrationMarks = e.RegistrationMarks, ColorBars = e.ColorBars,
        PageInfo = e.PageInfo, Proof = e.Proof, TrialWatermark = e.TrialWatermark, Color = e.Color,
        PreserveVector = e.PreserveVector, JobName = e.JobName,
        Standard = e.Standard, PdfXFlattenIfNeeded = e.PdfXFlattenIfNeeded,
        PrepConvertRgb = e.PrepConvertRgb, PrepConvertSpot = e.PrepConvertSpot,
        PrepInkLimit = e.PrepInkLimit, PrepRichBlack = e.PrepRichBlack, PrepEmbedFonts = e.PrepEmbedFonts,
        PrepOverprintBlack = e.PrepOverprintBlack, PrepFixWhiteOverprint = e.PrepFixWhiteOverprint, PrepTrap = e.PrepTrap,
        Cut = e.Cut?.Clone()
    };

    /// <summary>
    /// Pages are appended in list order, which is page order because partials are added as each
    /// page is exported.
    /// </summary>
    private static void MergePdfs(List<string> inputs, string output)
    {
        // A single page needs no PdfSharp round trip and is copied as is.
        if (inputs.Count == 1) { File.Copy(inputs[0], output, overwrite: true); return; }
        using var merged = new PdfSharp.Pdf.PdfDocument();
        foreach (var f in inputs)
        {
            // Import mode is what lets pages of this document be added to another one.
            using var one = PdfSharp.Pdf.IO.PdfReader.Open(f, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            foreach (PdfSharp.Pdf.PdfPage page in one.Pages) merged.AddPage(page);
        }
        merged.Save(output);
    }

    /// <summary>
    /// Tries stem+ext first, then stem-2, stem-3 and so on until a name is free.
    /// </summary>
    private static string UniquePath(string dir, string stem, string ext)
    {
        var p = Path.Combine(dir, stem + ext);
        int n = 2;
        while (File.Exists(p)) { p = Path.Combine(dir, $"{stem}-{n}{ext}"); n++; }
        return p;
    }

    /// <summary>
    /// Always writes to batch-report.csv in the output folder, replacing any earlier report there.
    /// </summary>
    private static void WriteReport(List<BatchRow> rows, BatchOptions o)
    {
        // Wraps each text field in quotes and doubles embedded quotes, so commas and quotes in
        // issues or errors keep the columns aligned.
        static string CsvField(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new System.Text.StringBuilder("file,page,pages,score,level,issues,result,output\n");
        foreach (var r in rows)
            sb.Append(string.Join(",", CsvField(r.File), r.Page.ToString(CultureInfo.InvariantCulture), r.Pages.ToString(CultureInfo.InvariantCulture),
                        r.Score.ToString(CultureInfo.InvariantCulture), CsvField(r.Level), CsvField(r.Issues), CsvField(r.Result), CsvField(r.Output))).Append('\n');
        // UTF8Encoding(true) writes a byte-order mark, which tells spreadsheet programs to read
        // the file as UTF-8. Numbers use the invariant culture, so no locale puts a comma inside a
        // number.
        File.WriteAllText(Path.Combine(o.OutputFolder, "batch-report.csv"), sb.ToString(), new System.Text.UTF8Encoding(true));
    }
}
