/*
 * Builds a preflight report that grades one artwork document against one product preset. Analyze
 * is the entry point. It calls Fit to decide whether the artwork's page matches the product's
 * bleed box, its trim size or neither, with PDF-declared trim and bleed boxes overriding the size
 * test. From that result it derives effective DPI, then adds resolution, PDF/X, prepress ink and
 * font, orientation, bleed, colour, transparency, edge-content and load-note entries before
 * calling Complete. NeedsBleed, Classify and PlacementMm reuse Fit without a report, so they add
 * no entries, and their original flag makes them measure doc.Original at its own DPI instead of
 * the working copy.
 */
using ArtworkFixPro.Models;
using ImageMagick;

namespace ArtworkFixPro.Services;

/// <summary>
/// There are no fields, so every method works only from its arguments and calls can happen in any
/// order.
/// </summary>
public static class PreflightService
{
    /// <summary>
    /// How the artwork's own page size fits the product size.
    /// </summary>
    public enum ArtFit
    {
        /// <summary>
        /// The artwork's page matches the bleed box, which is the trim plus bleed on every side.
        /// </summary>
        Bleed,
        /// <summary>
        /// The page matches the trim size only, with no bleed around it.
        /// </summary>
        Trim,
        /// <summary>
        /// Neither size matches, so the artwork has to be fitted into the product.
        /// </summary>
        Other
    }

    /// <summary>
    /// Entries appear in the order the checks below run. Fit gets the report first, so any PDF box
    /// notes come before everything else.
    /// </summary>
    public static PreflightReport Analyze(ArtworkDocument doc, ProductPreset preset)
    {
        var report = new PreflightReport();
        // Most checks here measure this working copy. Only the enlarged-not-sharper check reads
        // doc.Original.
        var img = doc.Working;

        // DPI is per inch, so millimetres are converted at 25.4 mm per inch. For example, a 210 mm
        // trim becomes about 8.27 in.
        var trimWIn = preset.TrimWidthMm  / 25.4;
        var trimHIn = preset.TrimHeightMm / 25.4;
        var bleedWIn = preset.BleedBoxWidthMm / 25.4;
        var bleedHIn = preset.BleedBoxHeightMm / 25.4;

        var imgAspect = (double)img.Width / img.Height;
        var trimAspect = trimWIn / trimHIn;

        // hasBleed means the page matches the bleed box. firstTrimFits means it matches the trim
        // only. boxTurned comes from the PDF's own trim box.
        var (firstTrimFits, hasBleed, boxTurned) = Fit(doc, preset, report);
        report.BleedPresent = hasBleed;
        // Bleed counts as needed only when the product has bleed, the file lacks it and ink
        // reaches the file's edge. Clear-paper edges need none.
        report.BleedNeeded  = preset.BleedMm > 0 && !hasBleed && doc.EdgeInk;
        // Relative aspect gaps are taken against the trim upright and turned 90°. For example, an
        // image of aspect 1.5 against a 0.707 trim gives 0.793/1.5 ≈ 0.53 upright, and against the
        // turned 1.414 gives 0.086/1.5 ≈ 0.057. That is under half of 0.53, so the artwork counts
        // as turned.
        var relTrim = RelDiff(imgAspect, trimAspect);
        var relTrimRot = RelDiff(imgAspect, 1.0 / trimAspect);
        // Turned the wrong way: either the PDF's trim box is the product turned 90°, or the artwork matches the turned trim much better.
        var turned = boxTurned || (!firstTrimFits && !hasBleed && trimAspect != 1 && relTrimRot < relTrim * 0.5);
        // Effective DPI is pixels across divided by the printed width. With bleed that is the
        // bleed-box width, and when turned the artwork's width spans the product's height. For
        // example, 2480 px over 8.27 in gives about 300 DPI.
        var basisW = hasBleed ? (turned ? bleedHIn : bleedWIn) : (turned ? trimHIn : trimWIn);
        var effDpiNow = img.Width / basisW;
        // This is stored even for vector artwork, where the resolution checks below are skipped.
        report.EffectiveDpi = effDpiNow;

        // Vector artwork gets a PDF/X grading instead of the resolution checks, because its text
        // and shapes stay vector on export.
        if (doc.Vector != null)
        {
            report.Add(IssueSeverity.Info, "Vector artwork",
                "Resolution is not an issue: text and shapes stay vector in the exported PDF and print sharp at any size. " +
                "Any pictures placed inside the PDF keep their own resolution.", "");

            // The rgb and font codes are the issues export fixes automatically. The filtered lists
            // therefore show what would still block each standard after those fixes.
            var (x4, x1a) = doc.PdfXReadiness();
            var x4Fixed = x4.Where(i => !(i.Code == "rgb" || i.Code == "font")).ToList();
            var x1aFixed = x1a.Where(i => !(i.Code == "rgb" || i.Code == "font")).ToList();
            var fixable = x4.Concat(x1a).Any(i => i.Code == "rgb" || i.Code == "font");
            // Four outcomes are tested from best to worst: no issues, only auto-fixable issues,
            // X-4 clean after fixes while X-1a still has leftovers, or X-4 itself still blocked.
            if (x4.Count == 0 && x1a.Count == 0)
                report.Add(IssueSeverity.Info, "PDF/X ready as vector",
                    "Colours are CMYK/spot, fonts are embedded and there is no forbidden transparency, so this page can go into a PDF/X-4 or PDF/X-1a file as live vector.", "");
            else if (x4Fixed.Count == 0 && x1aFixed.Count == 0)
                report.Add(IssueSeverity.Info, "PDF/X ready after automatic fixes",
                    string.Join(" ", x4.Concat(x1a).Select(i => i.Message).Distinct()) +
                    " On a PDF/X export these are fixed for you: RGB is converted to CMYK and missing fonts are embedded from this computer (where installed), and the page stays live vector.", "");
            else if (x4Fixed.Count == 0)
                report.Add(IssueSeverity.Info, "PDF/X-4 ready as vector (not X-1a)",
                    (fixable ? "RGB and missing fonts are fixed automatically on export. " : "") +
                    "For PDF/X-1a: " + string.Join(" ", x1aFixed.Select(i => i.Message)), "");
            else
                report.Add(IssueSeverity.Info, "Not PDF/X-safe as vector",
                    string.Join(" ", x4Fixed.Select(i => i.Message)),
                    "A PDF/X file can still be exported with the artwork as a picture, or fix the PDF in your design program first.");
        }
        else if (effDpiNow < preset.MinimumDpi)
        {
            // Below the preset's minimum is a Problem. The warning band starts at 80% of the
            // recommended DPI.
            report.Add(IssueSeverity.Problem, "Resolution too low",
                $"Effective resolution is ~{effDpiNow:0} DPI at final print size; this product needs at least {preset.MinimumDpi} DPI " +
                $"({preset.RecommendedDpi} DPI recommended). Print will look pixelated or blurry.",
                "Request a higher-resolution file, or use Upscale DPI / Smart Fix to resample, or AI upscale to add detail (quality is still limited by the source).");
        }
        else if (effDpiNow < preset.RecommendedDpi * 0.8)
        {
            // For example, with 300 DPI recommended and 150 minimum, 150 to 239 DPI warns and 240
            // or more adds no resolution entry.
            report.Add(IssueSeverity.Warning, "Resolution below recommended",
                $"Effective resolution is ~{effDpiNow:0} DPI; {preset.RecommendedDpi} DPI is recommended for {preset.Name}. " +
                "Fine detail and small text may soften.", "Acceptable for many jobs; for premium results supply a higher-resolution file.");
        }

        // A resampled working copy: compare against the resolution of the original file.
        if (doc.Vector == null && !doc.IsPristine)
        {
            // Fit runs again on the original with no report, so its box notes are not repeated.
            // The same turned test then gives the DPI the untouched file has at print size.
            var (origTrimFits, origHasBleed, origBoxTurned) = Fit(doc, preset, null, original: true);
            var origImg = doc.Original;
            var origAspect = (double)origImg.Width / origImg.Height;
            bool origTurned = origBoxTurned || (!origTrimFits && !origHasBleed && trimAspect != 1 &&
                RelDiff(origAspect, 1.0 / trimAspect) < RelDiff(origAspect, trimAspect) * 0.5);
            double origBasisW = origHasBleed ? (origTurned ? bleedHIn : bleedWIn) : (origTurned ? trimHIn : trimWIn);
            double origDpi = origImg.Width / origBasisW;
            // This is reported only when the original is below the minimum and the working copy is
            // more than 25% denser. For example, an original at 120 DPI enlarged to 300 qualifies,
            // because 300 > 150.
            if (origDpi < preset.MinimumDpi && effDpiNow > origDpi * 1.25)
            {
                // Below 60% of the minimum it is a Problem, otherwise a Warning. With a 300
                // minimum, 120 DPI falls under 180, so it is a Problem.
                report.Add(origDpi < preset.MinimumDpi * 0.6 ? IssueSeverity.Problem : IssueSeverity.Warning,
                    "Enlarged, not sharper",
                    $"The original file is only about {origDpi:0} DPI at print size ({preset.MinimumDpi} DPI is the minimum for {preset.Name}). " +
                    $"It was enlarged to {effDpiNow:0} DPI, but enlarging cannot add detail, so it will still print soft or pixelated.",
                    "Ask the customer for a larger original, or try AI upscale (it adds plausible detail; check faces, logos and small text).");
            }
        }

        // ---- Prepress: PDF inks & print readiness ----
        var prepress = doc.Prepress();
        // The property pattern is false for a null result as well as an unreadable one, and either
        // case skips every PDF ink and font check.
        if (prepress is { Readable: true })
        {
            // Up to six names are listed, followed by a count of the rest. Nine missing fonts read
            // as six names "and 3 more".
            var missing = prepress.MissingFonts.ToList();
            if (missing.Count > 0)
                report.Add(IssueSeverity.Warning, "Fonts not embedded",
                    $"The PDF uses {string.Join(", ", missing.Take(6))}{(missing.Count > 6 ? " and " + (missing.Count - 6) + " more" : "")} without embedding {(missing.Count == 1 ? "it" : "them")}. " +
                    "A printer that lacks the font will substitute another one and the text will reflow or change shape.",
                    "Tick Embed missing fonts under Fix PDF artwork on export (this app embeds fonts installed on this computer), or re-export the PDF from the design program with fonts embedded or text converted to outlines.");
            else if (prepress.Fonts.Count > 0)
                report.Add(IssueSeverity.Info, "Fonts embedded",
                    $"All {prepress.Fonts.Select(f => f.Name).Distinct().Count()} font(s) are embedded in the PDF.", "");

            // This is informational only, since the text says export converts RGB when a CMYK
            // output or a PDF/X standard is chosen.
            if (prepress.RgbOperators > 0)
                report.Add(IssueSeverity.Info, "RGB colour in the PDF",
                    "The artwork uses RGB colour. For CMYK print it is converted when you export with a CMYK output colour or a PDF/X standard (black and grey become plain K).",
                    "Choose an Output colour of CMYK, or tick Convert RGB to CMYK under Fix PDF artwork on export.");

            // The message shows how many colours exceed the limit and the highest total found.
            if (prepress.HighInkObjects > 0)
                report.Add(IssueSeverity.Warning, "Total ink above 300%",
                    $"{prepress.HighInkObjects} colour(s) use up to {prepress.MaxInkPercent:0}% total ink. Heavy ink coverage can dry slowly, smear and set off on press.",
                    "Choose Limit total ink (300% suits coated stock) under Fix PDF artwork on export.");

            // White objects set to overprint print nothing, so this is a Warning rather than Info.
            if (prepress.WhiteOverprintObjects > 0)
                report.Add(IssueSeverity.Warning, "White set to overprint",
                    $"{prepress.WhiteOverprintObjects} white object(s) are set to overprint. Overprinting white prints nothing, so that white text or shape will disappear on press.",
                    "Turn overprint off for white objects in the design program and export again.");

            // The overprint total includes the white objects, so only the remainder is reported
            // here as normal overprint. If all overprinting objects are white, no entry is added.
            if (prepress.OverprintObjects > prepress.WhiteOverprintObjects)
                report.Add(IssueSeverity.Info, "Overprint is used",
                    $"{prepress.OverprintObjects - prepress.WhiteOverprintObjects} object(s) overprint the colours beneath them. That is normal for black text and spot inks, and ArtworkFix Pro keeps it exactly as supplied. Check it in an overprint preview if the job is colour-critical.", "");

            if (prepress.HairlineStrokes > 0)
                report.Add(IssueSeverity.Info, "Very thin lines",
                    $"{prepress.HairlineStrokes} line(s) are thinner than 0.25 pt, which may not print or may break up on some presses.",
                    "Make fine lines at least 0.25 pt (0.5 pt for reversed-out lines).");

            // At most eight spot names are shown, with no count of any beyond that.
            if (prepress.SpotColours.Count > 0)
                report.Add(IssueSeverity.Info, "Spot colours",
                    "Spot ink(s): " + string.Join(", ", prepress.SpotColours.Take(8)) + ". They stay spot in vector exports; a picture export or CMYK conversion turns them into process colour.", "");

            // This entry is added for every readable PDF. Trapped is compared as exact strings,
            // and any other value, including null, falls to the unknown wording.
            report.Add(IssueSeverity.Info, "Trapping", (prepress.Trapped switch
            {
                "True" => "The PDF says it has already been trapped.",
                "False" => "The PDF says it has not been trapped; your RIP or printer applies any trapping.",
                _ => "The PDF does not say whether it has been trapped."
            }) + " Tick \"Trap touching colours\" when exporting CMYK, or ask your printer whether they trap in the RIP.", "");
        }

        // Orientation is tested before proportions, so a turned file gets only the rotate warning,
        // not the proportion one too.
        if (turned)
        {
            report.Add(IssueSeverity.Warning, "Artwork orientation doesn't match product",
                $"Artwork is {(img.Width > img.Height ? "landscape" : "portrait")} but {preset.Name} is " +
                $"{(preset.TrimWidthMm > preset.TrimHeightMm ? "landscape" : "portrait")} ({preset.SizeLabel}). " +
                $"It will fit much better rotated 90°.", "Use Rotate 90°, or Smart Fix / Best Fit which rotate the artwork automatically.");
        }
        else if (!firstTrimFits && !hasBleed)
        {
            // This is reached only when the page matches neither the trim nor the bleed box and is
            // not turned.
            report.Add(IssueSeverity.Warning, "Artwork proportions don't match product size",
                $"Artwork is {imgAspect:0.###}:1 but {preset.Name} trim is {trimAspect:0.###}:1. " +
                "Some of the image will be cropped, or white gaps will appear.",
                "Use Smart Fix to fit everything safely (no cropping), or Fill & Crop for edge-to-edge photos.");
        }

        // Three bleed cases are handled: the product needs none (no entry), the file lacks bleed
        // but its edges are clear (Info), or ink reaches the edge (Warning). BleedNeeded already
        // requires bleed on the product and none in the file, so the else branch means it is true.
        if (preset.BleedMm > 0 && !hasBleed && !report.BleedNeeded)
        {
            report.Add(IssueSeverity.Info, "No bleed needed",
                "Nothing prints up to the trim edge: the edges of this file are clear paper, so it does not need bleed. " +
                "Keep text and logos inside the safe area (the dashed green line) and the finished piece will trim cleanly.", "");
        }
        else if (preset.BleedMm > 0 && !hasBleed)
        {
            report.Add(IssueSeverity.Warning, "Missing bleed",
                $"{preset.Name} needs a file of {preset.BoxLabel(preset.BleedBoxWidthMm, preset.BleedBoxHeightMm)}: the " +
                $"{preset.BoxLabel(preset.TrimWidthMm, preset.TrimHeightMm)} trim size plus {preset.LenLabel(preset.BleedMm)} of bleed " +
                "on every side. This file has no bleed, so trimming can leave thin white edges on the finished piece.",
                "Use Smart Fix or Add Bleed — the bleed is built from your artwork's own content (mirrored edges, blurred enlargement or edge color), never by stretching it.");
        }

        // A vector document with a readable PDF skips the raster colour-mode and profile checks,
        // because the prepress section above reports its colours.
        bool isVectorPdf = doc.Vector != null && prepress is { Readable: true };
        if (!isVectorPdf)
        {
            // The colour mode is read from the working raster.
            if (img.ColorSpace == ColorSpace.CMYK)
            {
                report.Add(IssueSeverity.Info, "CMYK color mode", "File is already CMYK — good for offset/production workflows.", "");
                // The ink estimate runs only for CMYK, since it reads the four channels as C, M, Y
                // and K.
                TryInkCoverage(img, report);
            }
            else if (img.ColorSpace is ColorSpace.Gray or ColorSpace.LinearGray)
            {
                report.Add(IssueSeverity.Info, "Grayscale artwork", "Artwork is grayscale; it will print without color.", "");
            }
            else
            {
                report.Add(IssueSeverity.Info, "RGB color mode",
                    $"File is RGB; {preset.ColorMode} is preferred for production. " +
                    "Colors (especially bright blues/greens) may shift slightly when converted by the press/RIP.",
                    "Most digital print workflows convert automatically; for exact brand colors ask your printer for a CMYK proof.");
            }
        }

        // A missing profile is Info only, because the printer falls back to a default profile.
        if (!isVectorPdf && !HasColorProfile(img))
        {
            report.Add(IssueSeverity.Info, "No embedded color profile",
                "No ICC profile found. The printer will assume a default profile (sRGB / SWOP), which is usually fine.",
                "For color-critical jobs embed sRGB or the printer's requested profile.");
        }

        // Transparency is flagged only for raster artwork, since vector export keeps the PDF as it
        // is.
        if (doc.Vector == null && doc.HasTransparency)
        {
            report.Add(IssueSeverity.Info, "Contains transparency",
                "Transparent areas will be flattened to white on export unless printed on clear media.",
                "Export handles flattening automatically; check the preview.");
        }

        // A preset with no safe margin skips the edge-content scan entirely.
        if (preset.SafeMarginMm > 0)
            CheckEdgeContent(img, preset, hasBleed, report);

        if (preset.IsLargeFormat)
        {
            report.Add(IssueSeverity.Info,
                "Large-format product",
                $"Checked at full size {preset.SizeLabel}. Large-format prints are viewed from a distance, so {preset.RecommendedDpi} DPI at full size is sufficient." +
                (string.IsNullOrEmpty(preset.Notes) ? "" : " " + preset.Notes), "");
        }

        // Notes starting with the damaged prefix become warnings with the prefix stripped. For
        // example, "Damaged file: truncated stream" gives the message "truncated stream". All
        // other notes pass through as Info.
        foreach (var n in doc.LoadNotes)
        {
            if (n.StartsWith("Damaged file:", StringComparison.Ordinal))
                report.Add(IssueSeverity.Warning, "File may be damaged", n["Damaged file:".Length..].Trim(), "Ask the customer to resend the artwork before printing.");
            else
                report.Add(IssueSeverity.Info, "Import note", n, "");
        }

        report.Complete();
        return report;
    }

    /// <summary>True when the product needs bleed, the file has none and ink reaches the file's edge.</summary>
    public static bool NeedsBleed(ArtworkDocument doc, ProductPreset preset, bool original = false)
    {
        // A zero or negative bleed means the product has no bleed at all, so none can be needed.
        if (preset.BleedMm <= 0) return false;
        // No report is passed here, so Fit adds nothing. The edge-ink flag is taken from the same
        // image, original or working, that Fit measured.
        var (_, hasBleed, _) = Fit(doc, preset, null, original);
        return !hasBleed && (original ? doc.OriginalEdgeInk : doc.EdgeInk);
    }

    /// <summary>
    /// Where the artwork belongs on the product -- left, top, width, height in mm on the full bleed box --
    /// taking the file's declared TrimBox/BleedBox before falling back to the trim + bleed arithmetic.
    /// </summary>
    public static (double left, double top, double width, double height) PlacementMm(
        ArtworkDocument doc, ProductPreset preset, bool original = false)
    {
        // Declared PDF boxes take priority over the size arithmetic below.
        if (TryPlaceByBoxes(doc, preset, original, out var left, out var top, out var width, out var height))
            return (left, top, width, height);

        var (trimFits, hasBleed, _) = Fit(doc, preset, null, original);
        double bwMm = preset.BleedBoxWidthMm, bhMm = preset.BleedBoxHeightMm;
        // Artwork that already carries bleed covers the whole bleed box from the origin.
        if (hasBleed) return (0, 0, bwMm, bhMm);

        var img = original ? doc.Original : doc.Working;
        double b = preset.BleedMm;
        double trimW = preset.TrimWidthMm, trimH = preset.TrimHeightMm;
        // Trim-sized artwork sits inset by the bleed on every side.
        if (trimFits) return (b, b, trimW, trimH);

        // Otherwise fit inside the trim with a centered gap.
        double imgAspect = (double)img.Width / img.Height;
        double drawW = trimW, drawH = trimH;
        // The draw area keeps the artwork's aspect and is centred in the trim. For example, a
        // square image on a 210×297 mm trim has aspect 1 > 0.707, so drawH = 210. The top is then
        // b + (297 − 210)/2 = b + 43.5 mm.
        if (imgAspect > trimW / trimH) drawH = trimW / imgAspect; else drawW = trimH * imgAspect;
        return (b + (trimW - drawW) / 2.0, b + (trimH - drawH) / 2.0, drawW, drawH);
    }

    /// <summary>How the artwork's own page size fits the product size: the Bleed box, the Trim box, or neither.</summary>
    public static ArtFit Classify(ArtworkDocument doc, ProductPreset preset, bool original = false)
    {
        var (trimFits, hasBleed, _) = Fit(doc, preset, null, original);
        return hasBleed ? ArtFit.Bleed : (trimFits ? ArtFit.Trim : ArtFit.Other);
    }

    /// <summary>
    /// Exact placement from the PDF's own declared boxes, or false when there are no boxes or the boxes' trim
    /// isn't the product's trim size.
    /// </summary>
    public static bool TryPlaceByBoxes(ArtworkDocument doc, ProductPreset preset, bool original,
        out double leftMm, out double topMm, out double widthMm, out double heightMm)
    {
        leftMm = topMm = widthMm = heightMm = 0;
        // Declared boxes describe the file as loaded, so they are used for the working copy only
        // while it is still pristine.
        var boxes = original || doc.IsPristine ? doc.Boxes : null;
        if (boxes?.Trim is not { } trim) return false;
        // PDF boxes are in points, at 72 per inch. For example, 595.3 pt becomes 595.3/72 × 25.4 ≈
        // 210 mm.
        double trimWMm = trim.W / 72.0 * 25.4, trimHMm = trim.H / 72.0 * 25.4;
        // A 2% tolerance applies per axis, against the upright trim only. A 214 mm box against a
        // 210 mm trim differs by 4/214 ≈ 1.9%, so it is accepted.
        if (RelDiff(trimWMm, preset.TrimWidthMm) >= 0.02 ||
            RelDiff(trimHMm, preset.TrimHeightMm) >= 0.02) return false;
        var img = original ? doc.Original : doc.Working;
        double dpi = original ? ImageLoader.DpiOf(img) : doc.Dpi;
        // A DPI of 1 or less gives no usable physical size, so placement falls back to the size
        // arithmetic.
        if (dpi <= 1 || trimWMm <= 0 || trimHMm <= 0) return false;
        // Scale the declared boxes so the trim lands exactly on the product's trim size.
        double mmPerPt = preset.TrimWidthMm / trimWMm, mmPerPtH = preset.TrimHeightMm / trimHMm;
        // The image origin sits the trim box's offset before the product's trim line. With 3 mm of
        // bleed and a trim box starting 3 mm in, left comes out at 0.
        leftMm = preset.BleedMm - trim.X / 72.0 * 25.4 * mmPerPt;
        topMm  = preset.BleedMm - trim.Y / 72.0 * 25.4 * mmPerPtH;
        // The size comes from the image's pixels at its own DPI, scaled like the offsets. For
        // example, 2551 px at 300 DPI is about 216 mm.
        widthMm  = img.Width / dpi * 25.4 * mmPerPt;
        heightMm = img.Height / dpi * 25.4 * mmPerPtH;
        return true;
    }

    /// <summary>
    /// The difference is taken relative to the larger value, so equal values give 0 and the result
    /// stays under 1 for positive inputs. For example, 1.5 against 1.2 gives 0.3/1.5 = 0.2.
    /// </summary>
    static double RelDiff(double actual, double expected) => Math.Abs(actual - expected) / Math.Max(actual, expected);

    /// <summary>
    /// How the artwork's own page size fits the product size: whether it matches the trim, whether it carries bleed,
    /// and whether the PDF's declared trim box is the product turned 90°. Declared PDF boxes override the size test.
    /// </summary>
    static (bool TrimFits, bool HasBleed, bool BoxTurned) Fit(ArtworkDocument doc, ProductPreset preset, PreflightReport? r, bool original = false)
    {
        var img = original ? doc.Original : doc.Working;
        double trimWIn = preset.TrimWidthMm / 25.4, trimHIn = preset.TrimHeightMm / 25.4;
        double bleedWIn = preset.BleedBoxWidthMm / 25.4, bleedHIn = preset.BleedBoxHeightMm / 25.4;
        double imgAspect = (double)img.Width / img.Height;
        double trimAspect = trimWIn / trimHIn, bleedAspect = bleedWIn / bleedHIn;
        // The original uses the DPI stored in its own image, while the working copy uses the
        // document's current DPI.
        double dpiNow = original ? ImageLoader.DpiOf(img) : doc.Dpi;
        double imgWIn = img.Width / dpiNow, imgHIn = img.Height / dpiNow;
        // The physical size gap in inches is taken from the worse of the two axes.
        double diffTrim = Math.Max(Math.Abs(imgWIn - trimWIn), Math.Abs(imgHIn - trimHIn));
        double diffBleed = Math.Max(Math.Abs(imgWIn - bleedWIn), Math.Abs(imgHIn - bleedHIn));
        // Tolerance grows with product size: 0.02 in plus 0.002 in per inch of the longer side,
        // capped at 0.09 in. A 297 mm (11.69 in) side gives about 0.043 in, and the cap is reached
        // at 35 in.
        double tol = Math.Min(0.09, 0.02 + 0.002 * Math.Max(trimWIn, trimHIn));
        // Bleed wins when it is within tolerance and strictly closer, and trim wins ties. A null
        // result means neither physical size matched, so aspect ratio decides below.
        bool? sizeFit = diffBleed <= tol && diffBleed < diffTrim ? true
            : (diffTrim <= tol && diffTrim <= diffBleed ? false : null);
        double relTrim = RelDiff(imgAspect, trimAspect), relBleed = RelDiff(imgAspect, bleedAspect);
        bool trimFits, bleedFits;
        if (sizeFit == true) { bleedFits = true; trimFits = false; }
        else if (sizeFit == false) { bleedFits = false; trimFits = true; }
        else
        {
            // The aspect fallback uses a 1.5% limit. Bleed must be within it and closer than trim,
            // and trim counts only when bleed did not.
            bleedFits = relBleed < 0.015 && relBleed < relTrim;
            trimFits = !bleedFits && relTrim < 0.015;
        }
        bool boxTurned = false;
        // When declared boxes are usable, the results below replace the size and aspect decision
        // above.
        var boxes = original || doc.IsPristine ? doc.Boxes : null;
        if (boxes?.Trim is { } trim)
        {
            double trimWMm = trim.W / 72.0 * 25.4, trimHMm = trim.H / 72.0 * 25.4;
            double margin = 0;
            // The margin is the narrowest gap between the trim and bleed boxes on any side, in mm,
            // clamped at 0. For example, 8.5 pt on each side is about 3.0 mm. Without a bleed box
            // the margin stays 0.
            if (boxes.Bleed is { } bleed)
                margin = Math.Max(0, Math.Min(
                    Math.Min(trim.X - bleed.X, bleed.X + bleed.W - (trim.X + trim.W)),
                    Math.Min(trim.Y - bleed.Y, bleed.Y + bleed.H - (trim.Y + trim.H))) / 72.0 * 25.4);
            bool portraitOk = RelDiff(trimWMm, preset.TrimWidthMm) < 0.02 && RelDiff(trimHMm, preset.TrimHeightMm) < 0.02;
            // The turned test only runs when the upright test fails, and it needs both axes
            // swapped within 2%.
            bool landscapeOk = !portraitOk && RelDiff(trimWMm, preset.TrimHeightMm) < 0.02 && RelDiff(trimHMm, preset.TrimWidthMm) < 0.02;
            boxTurned = !portraitOk && landscapeOk;
            // The file counts as having bleed only when its BleedBox margin covers the product's bleed.
            bool bleedClean = preset.BleedMm <= 0 || margin >= preset.BleedMm * 0.95 - 0.01;
            // Notes are written only when Analyze passes its report.
            if (r != null) r.Add(IssueSeverity.Info, "PDF trim and bleed boxes found",
                $"The PDF declares its own trim size ({trimWMm:0.#} × {trimHMm:0.#} mm) and " +
                (margin > 0 ? $"{margin:0.##} mm of bleed" : "no bleed box") + ".", "");
            // The 5% slack means that with 3 mm of product bleed, a margin of 2.84 mm or more
            // counts (3 × 0.95 − 0.01). A matching box, upright or turned, sets bleed or trim from
            // the margin alone.
            if (portraitOk || landscapeOk)
            {
                bleedFits = bleedClean;
                trimFits = !bleedClean;
            }
            else
            {
                // Forcing both results false leads Analyze to warn about orientation or
                // proportions as well.
                if (r != null) r.Add(IssueSeverity.Warning, "PDF trim size doesn't match the product",
                    $"The PDF's trim box is {trimWMm:0.#} × {trimHMm:0.#} mm but {preset.Name} is {preset.SizeLabel}.",
                    "Pick the product that matches the file's size, or use Smart Fix to fit it into this one.");
                bleedFits = false; trimFits = false;
            }
        }
        return (trimFits, bleedFits, boxTurned);
    }

    /// <summary>
    /// Content inside the safe margin, too close to the trim edge, can be clipped during cutting.
    /// We measure detail in a band between the safe area and the edge.
    /// </summary>
    static void CheckEdgeContent(MagickImage img, ProductPreset preset, bool hasBleed, PreflightReport r)
    {
        // Any exception ends the scan without adding an edge entry.
        try
        {
            // With bleed, the image spans the bleed box, so the pixel scale is taken against that
            // size.
            double pageWMm = hasBleed ? preset.BleedBoxWidthMm : preset.TrimWidthMm;
            double pageHMm = hasBleed ? preset.BleedBoxHeightMm : preset.TrimHeightMm;
            double pxPerMmX = img.Width / pageWMm;
            double pxPerMmY = img.Height / pageHMm;
            // The bleed in pixels locates the trim rectangle inside the image.
            double bleedPx = hasBleed ? preset.BleedMm * pxPerMmX : 0;
            double bleedPy = hasBleed ? preset.BleedMm * pxPerMmY : 0;
            int sx = (int)Math.Round(preset.SafeMarginMm * pxPerMmX);
            int sy = (int)Math.Round(preset.SafeMarginMm * pxPerMmY);
            // The scan is skipped when the safe margin comes to under 4 px on either axis.
            if (sx < 4 || sy < 4) return;

            int trimX = (int)Math.Round(bleedPx), trimY = (int)Math.Round(bleedPy);
            int trimW = (int)Math.Round(img.Width - 2 * bleedPx), trimH = (int)Math.Round(img.Height - 2 * bleedPy);
            // The trim must be wider and taller than two margins, or the bands would have no
            // length.
            if (trimW <= 2 * sx || trimH <= 2 * sy) return;

            // Bands between safe-area outline and the trim outline on left/right/top/bottom.
            (string name, int x, int y, int w, int h)[] bands =
            [
                ("left",   trimX,           trimY + sy,           sx,            trimH - 2 * sy),
                ("right",  trimX + trimW - sx, trimY + sy,        sx,            trimH - 2 * sy),
                ("top",    trimX + sx,      trimY,                trimW - 2 * sx, sy),
                ("bottom", trimX + sx,      trimY + trimH - sy,   trimW - 2 * sx, sy),
            ];

            double worst = 0; string worstBand = "";
            foreach (var (name, x, y, w, h) in bands)
            {
                // Each band works on its own disposable clone, so the source image is not changed.
                using var band = img.Clone();
                band.Crop(new MagickGeometry(x, y, (uint)Math.Max(1, w), (uint)Math.Max(1, h)));
                band.ResetPage();
                using var blurred = band.Clone();
                // Subtracting a blurred copy leaves high values only at sharp edges, such as text
                // strokes, and near zero on smooth areas.
                blurred.Blur(0, 2);
                band.Composite(blurred, CompositeOperator.Difference);
                var stats = band.Statistics().Composite();
                // Statistics are divided by the 8-bit quantum range (255) to get a range of 0 to 1.
                double mean = stats.Mean / Quantum.Max;
                double sd = stats.StandardDeviation / Quantum.Max;
                // The mean is weighted three times against the spread. For example, mean 0.02 and
                // deviation 0.03 give 0.09.
                double detail = mean * 3 + sd; // detail energy
                // Only the single most detailed band is named in the report.
                if (detail > worst) { worst = detail; worstBand = name; }
            }

            // Over 0.085 is a Warning and over 0.045 is Info, so the 0.09 example above warns.
            if (worst > 0.085) // fairly detailed content near the edge -> likely text/logo
            {
                // The quoted tolerance is a third of the safe margin with a floor of 0.5 mm. A 3
                // mm margin gives 1.0 mm, and a 1 mm margin gives 0.5 mm.
                r.Add(IssueSeverity.Warning, "Content very close to trim edge",
                    $"Detailed content detected inside the safe margin near the {worstBand} edge. Text or logos there can be clipped when the job is trimmed (cutting tolerance ±{Math.Max(0.5, preset.SafeMarginMm/3):0.#} mm).",
                    "Use Smart Fix to move all content inside the green safe-area line, then verify the preview.");
            }
            else if (worst > 0.045)
            {
                r.Add(IssueSeverity.Info, "Content near trim edge",
                    $"Some detail sits close to the {worstBand} trim edge. Verify nothing important is inside the safe margin.",
                    "Toggle the safe-area guide to check.");
            }
        }
        catch { /* analysis is best-effort */ }
    }

    /// <summary>
    /// Rough total-ink estimate for a CMYK file: the sum of the channel means, warned about above 300%.
    /// </summary>
    static void TryInkCoverage(MagickImage img, PreflightReport r)
    {
        // Any exception skips the estimate without adding an entry.
        try
        {
            var stats = img.Statistics();
            // Approximate total ink as sum of channel means (0..1) * 100 for quick check.
            double total = 0;
            // In a CMYK image, Magick holds cyan, magenta and yellow in the red, green and blue
            // channels, so these four are C, M, Y and K.
            foreach (var ch in new[] { PixelChannel.Red, PixelChannel.Green, PixelChannel.Blue, PixelChannel.Black })
            {
                var cs = stats.GetChannel(ch);
                // A channel that is missing adds nothing. For example, means of 80%, 70%, 70% and
                // 90% sum to 310%, which warns.
                if (cs != null) total += (cs.Mean / Quantum.Max) * 100.0;
            }
            if (total > 300)
            {
                r.Add(IssueSeverity.Warning, "High average ink coverage",
                    $"Average total ink is ~{total:0}%. Dense areas above 300% can cause drying/set-off problems on press.",
                    "Ask the printer about their total-ink limit, or lighten rich blacks.");
            }
        }
        catch { }
    }

    static bool HasColorProfile(MagickImage img)
    {
        // Any exception counts as no profile.
        try { return img.GetColorProfile() != null; }
        catch { return false; }
    }
}
