/*
 * Runs a self-test over the sample files in one folder. Each matching file is loaded, checked and
 * fixed for two built-in presets, then exported to every PDF variant, the picture formats and a
 * proof, with the results written to an _out subfolder. Every check goes through the local Step
 * helper. Step times the check, records PASS or FAIL in a shared log, counts failures and rewrites
 * the result file, so a run that dies partway still leaves the log up to its last finished step.
 * The document is reset to its original before each alignment edit and at the end of each preset.
 * The result file finally gets a PASSED or FAILED header, and the method returns 0 or 1.
 */
using System.Diagnostics;
using System.Text;

namespace ArtworkFixPro.Services;

/// <summary>
/// Self-test: loads every sample in a folder, checks and fixes it, and exports PDF, PDF/X, JPG, TIFF, PNG and proof.
/// Returns non-zero if anything fails.
/// </summary>
public static class Audit
{
    /// <summary>
    /// Returns 0 only when no step failed, and 1 otherwise, whatever the number of failures.
    /// </summary>
    public static int Run(string folder, string resultPath)
    {
        // Holds the whole report. Flush and the final write both write out its full contents, not
        // just the new lines.
        var log = new StringBuilder();
        // Incremented by each failed step, by a refused file that loads anyway, and by a refusal
        // that uses an unexpected exception type.
        int fails = 0;
        // Write a first line right away so we can see it ran even if it dies later.
        try { File.WriteAllText(resultPath, "AUDIT RUNNING" + Environment.NewLine); } catch { }
        // Rewrites the whole file each time, keeping the RUNNING marker on top. A write error is
        // swallowed so that logging can never stop the audit itself.
        void Flush() { try { File.WriteAllText(resultPath, "AUDIT RUNNING" + Environment.NewLine + log); } catch { } }
        // The extension is lower-cased before this lookup, so "LOGO.PDF" matches ".pdf".
        var exts = new[] { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif", ".webp",
                           ".pdf", ".ai", ".svg", ".psd", ".eps" };
        var outDir = Path.Combine(folder, "_out");
        // Directory.GetFiles below is not recursive, so earlier outputs in this subfolder are
        // never picked up again as samples.
        Directory.CreateDirectory(outDir);

        var presets = PresetService.BuiltIn();
        // These ids are looked up with First outside any Step, so an id missing from the built-in
        // presets throws out of Run instead of being logged as a FAIL.
        var presetIds = new[] { "flyer-letter", "business-card" };
        // AFP_AUDIT_FILTER=a|b — only items whose name contains one of the parts.
        var onlyEnv = Environment.GetEnvironmentVariable("AFP_AUDIT_FILTER");
        // For example, "card|logo" becomes ["card", "logo"]. Empty parts are dropped, and the
        // filter's Contains match is case-sensitive.
        string[]? onlyParts = string.IsNullOrWhiteSpace(onlyEnv) ? null : onlyEnv.Split('|', StringSplitOptions.RemoveEmptyEntries);
        // Files are taken in path order so that runs log in a repeatable sequence.
        foreach (var file in Directory.GetFiles(folder)
                     .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                     .Where(f => onlyParts is null || onlyParts.Any(o => Path.GetFileName(f).Contains(o)))
                     .OrderBy(f => f))
        {
            var name = Path.GetFileName(file);
            log.AppendLine($"----- {name}");
            // Flushing before any work on a file means a crash inside a loader still shows which
            // file was being processed.
            Flush();

            ArtworkDocument? doc = null;
            // These must be refused — by design, and reassuringly described to the person.
            bool mustRefuse = name.Contains("empty") ||
                              (name.EndsWith(".eps", StringComparison.OrdinalIgnoreCase) && !Ghostscript.IsAvailable);
            // A refusal counts as PASS only for InvalidDataException or NotSupportedException. A
            // successful load and any other exception type both count as a FAIL.
            if (mustRefuse)
            {
                try
                { using var d = ArtworkDocument.Load(file); fails++; log.AppendLine($"FAIL  {name} | should have been refused"); }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
                { log.AppendLine($"PASS  {name} | refused with a clear message: {ex.Message}"); }
                catch (Exception ex)
                { fails++; log.AppendLine($"FAIL  {name} | refused with a technical error: {ex.GetType().Name}: {ex.Message}"); }
                Flush();
                // Refused samples skip all fixing and export steps.
                continue;
            }

            // This local function captures name, log and fails. Only '\n' is replaced in the
            // message, so each FAIL entry stays on one log line.
            void Step(string step, Action a)
            {
                var sw = Stopwatch.StartNew();
                try { a(); log.AppendLine($"PASS  {name} | {step} ({sw.ElapsedMilliseconds} ms)"); }
                catch (Exception ex)
                { fails++; log.AppendLine($"FAIL  {name} | {step} | {ex.GetType().Name}: {ex.Message.Replace('\n', ' ')}"); }
                Flush();
            }

            Step("load", () => doc = ArtworkDocument.Load(file));
            // If loading threw, Step has already logged the FAIL, doc is still null, and nothing
            // further can be done with this file.
            if (doc is null) continue;

            // Every page of a multi-page file, not just the first one.
            if (doc.PageCount > 1)
                for (int p = 1; p < doc.PageCount; p++)
                {
                    // Page indexes are zero-based. Index 0 is the doc already loaded, so this loop
                    // covers the rest: a 3-page file loads indexes 1 and 2 and logs them as "page
                    // 2 of 3" and "page 3 of 3".
                    int pageRef = p;
                    Step($"page {p + 1} of {doc.PageCount}: load + smart fix", () =>
                    {
                        // Each extra page is a separate document that is disposed straight after
                        // its fix. Only the first page goes through the export steps.
                        using var d = ArtworkDocument.Load(file, pageRef);
                        d.SmartFix(presets.First(x => x.Id == "flyer-letter"), BleedMode.Mirror);
                    });
                }

            log.AppendLine($"INFO  {name} | {doc.FormatLabel} {doc.PixelWidth}x{doc.PixelHeight}px {doc.Dpi:0}dpi {doc.ColorMode} alpha={doc.HasTransparency} notes=[{string.Join("; ", doc.LoadNotes)}]");

            foreach (var pid in presetIds)
            {
                var preset = presets.First(p => p.Id == pid);

                Step($"{pid}: preflight", () =>
                {
                    var r = PreflightService.Analyze(doc!, preset);
                    log.AppendLine($"INFO  {name} | {pid} score {r.Score} {r.LevelLabel}: {string.Join(" / ", r.Issues.Select(i => i.Title))}");
                });
                // SmartFix changes doc in place. The sizes logged next and every export that
                // follows use the fixed state, not the loaded one.
                Step($"{pid}: smart fix", () => doc!.SmartFix(preset, BleedMode.Mirror));
                log.AppendLine($"INFO  {name} | {pid} after fix: {doc.PixelWidth}x{doc.PixelHeight}px {doc.ColorMode} vector={doc.Vector is not null}");
                Step($"{pid}: preflight after fix", () =>
                {
                    var r = PreflightService.Analyze(doc!, preset);
                    log.AppendLine($"INFO  {name} | {pid} after fix score {r.Score} {r.LevelLabel}");
                });

                // For example, "logo.pdf" with the business-card preset gives
                // "_out/logo-business-card", and each export appends its own suffix such as
                // "-cmyk.pdf".
                var stem = Path.Combine(outDir, Path.GetFileNameWithoutExtension(file) + "-" + pid);
                Step($"{pid}: export print-ready pdf (+marks)", () =>
                {
                    var res = ExportService.ExportPdf(doc!, preset, stem + ".pdf",
                        new PdfExportOptions { CropMarks = true, RegistrationMarks = true, ColorBars = true, PageInfo = true });
                    log.AppendLine($"INFO  {name} | {pid} pdf: vector={res.UsedVector} colour={res.ColorUsed} {string.Join(" ", res.Notes)}");
                });

                // Same page without marks, forced to a picture.
                if (doc.Vector is not null)
                    Step($"{pid}: export pdf as picture (no vector)", () =>
                        ExportService.ExportPdf(doc!, preset, stem + "-raster.pdf", new PdfExportOptions
                        { CropMarks = false, PreserveVector = false }));

                // CMYK target with trapping and a cut line.
                Step($"{pid}: export pdf CMYK (SWOP)", () =>
                    ExportService.ExportPdf(doc!, preset, stem + "-cmyk.pdf",
                        new PdfExportOptions { CropMarks = false, Color = OutputColor.CmykSwop, PrepTrap = true, Cut = new CutOptions() }));

                // Clean page without marks.
                Step($"{pid}: export pdf no marks", () =>
                    ExportService.ExportPdf(doc!, preset, stem + "-clean.pdf",
                        new PdfExportOptions { CropMarks = false }));

                // PDF/X: check the result, and say so when mandatory processing touched the page.
                foreach (var (std, label) in new[] { (PdfStandard.X4, "x4"), (PdfStandard.X1a, "x1a") })
                {
                    Step($"{pid}: export {PdfXChecker.Name(std)} (marks, flatten if needed)", () =>
                    {
                        var r = ExportService.ExportPdf(doc!, preset, stem + "-" + label + ".pdf",
                            new PdfExportOptions { CropMarks = true, RegistrationMarks = true, ColorBars = true,
                                PageInfo = true, Standard = std, PdfXFlattenIfNeeded = true });
                        log.AppendLine($"INFO  {name} | {pid} {label}: vector={r.UsedVector} colour={r.ColorUsed} {string.Join(" ", r.Notes)}");
                    });
                    // Only vector documents get this check. Its two outcomes, acceptance and
                    // PdfXException, are both logged as INFO and still PASS. Any other exception
                    // escapes to Step and is counted as a FAIL.
                    if (doc.Vector is not null)
                        Step($"{pid}: strict {PdfXChecker.Name(std)} with vector (must refuse or pass)", () =>
                        {
                            try
                            {
                                // No flattening allowed: either the result really is live vector
                                // or we must get a clear refusal.
                                ExportService.ExportPdf(doc!, preset, stem + "-" + label + "-strict.pdf",
                                    new PdfExportOptions { CropMarks = false, Standard = std });
                                log.AppendLine($"INFO  {name} | {pid} strict {label}: ACCEPTED as live vector");
                            }
                            catch (PdfXException ex)
                            {
                                log.AppendLine($"INFO  {name} | {pid} strict {label}: refused: {ex.Message}");
                            }
                        });
                }
                Step($"{pid}: export proof pdf", () =>
                    ExportService.ExportPdf(doc!, preset, stem + "-proof.pdf", cropMarks: false, proof: true, trialWatermark: false));
                Step($"{pid}: export jpg", () => ExportService.ExportRaster(doc!, stem + ".jpg", "jpg", trialWatermark: false));
                Step($"{pid}: export tiff", () => ExportService.ExportRaster(doc!, stem + ".tif", "tiff", trialWatermark: false));
                Step($"{pid}: export png", () => ExportService.ExportRaster(doc!, stem + ".png", "png", trialWatermark: false));

                // Alignment edits on vector artwork.
                if (doc.Vector is not null)
                {
                    // Each edit starts from ResetToOriginal, so the cases never build on each
                    // other's changes. Each one is exported twice, once keeping vector and once
                    // forced to a picture.
                    void Alignment(string label, Action edit)
                    {
                        Step($"{pid}: vector alignment: " + label, () =>
                        {
                            doc!.ResetToOriginal();
                            edit();
                            // One page with the vector path and the same page
                            // forced to pictures (the fallback path) — both must come out right.
                            ExportService.ExportPdf(doc!, preset, stem + "-al-" + label + "-vec.pdf", new PdfExportOptions { CropMarks = false });
                            ExportService.ExportPdf(doc!, preset, stem + "-al-" + label + "-pic.pdf", new PdfExportOptions { CropMarks = false, PreserveVector = false });
                            log.AppendLine($"INFO  {name} | {pid} {label}: {doc!.PixelWidth}x{doc.PixelHeight}px vector={doc.Vector is not null}");
                        });
                    }
                    Alignment("bestfit", () => doc!.BestFit(preset, BleedMode.Mirror));
                    Alignment("bestfit-zoom", () => doc!.BestFit(preset, BleedMode.Zoom));
                    Alignment("bestfit-edge", () => doc!.BestFit(preset, BleedMode.EdgeColor));
                    Alignment("addbleed-mirror", () => doc!.AddBleed(3, BleedMode.Mirror));
                    Alignment("addbleed-zoom", () => doc!.AddBleed(3, BleedMode.Zoom));
                    Alignment("rotate", () => { doc!.Rotate90(); doc.SmartFix(preset, BleedMode.Mirror); });
                    // The requested size is half of the current one after trimming; for example,
                    // 2000x1000 asks for 1000x500, with aspect kept.
                    Alignment("trim-resize", () => { doc!.TrimBorders(); doc.ResizeTo(doc.PixelWidth / 2, doc.PixelHeight / 2, keepAspect: true); doc.SmartFix(preset, BleedMode.Mirror); });
                }

                // Puts the document back to its loaded state, so the second preset's preflight and
                // fix see the original and not the first preset's result.
                Step($"{pid}: undo all", () => doc!.ResetToOriginal());
            }
            // Disposed by hand only after both presets, because doc is reused across them and
            // cannot be scoped with using.
            doc.Dispose();
        }
        // The header goes on the first line, and this final write drops the RUNNING marker. Unlike
        // Flush, this write is not guarded, so a failure here escapes the method.
        log.Insert(0, (fails == 0 ? "AUDIT PASSED" : $"AUDIT FAILED ({fails})") + Environment.NewLine);
        File.WriteAllText(resultPath, log.ToString());
        return fails == 0 ? 0 : 1;
    }
}
