/*
 * Starts the application by loading settings and the saved licence state, moving older settings to
 * the light theme once, and applying the theme. It then checks the command line for a series of
 * diagnostic switches. Each switch runs one job, most write a report file, and the app shuts down
 * with an exit code before any window opens. The switches are checked in a fixed order, so when
 * several are present the first match wins. When none matches, global error handlers are attached
 * and the main window opens. Settings is one static object shared with the rest of the app:
 * ApplyTheme writes into it and OnExit saves it.
 */
using System.Windows;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

public partial class App : Application
{
    /// <summary>
    /// Starts as a default instance so static reads before OnStartup never see null; OnStartup
    /// replaces it with the loaded settings.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();

    public static string Version
    {
        get
        {
            var v = typeof(App).Assembly.GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Directories are created before Load, and before any later save or diagnostic output
        // relies on them.
        SettingsService.EnsureDirs();
        Settings = SettingsService.Load();
        // Licence state is loaded before the switches run, because --cutline reads IsLicensed to
        // decide on the trial watermark.
        LicenseService.LoadSaved();
        // v2.5: default to the light theme for everyone. A one-time migration.
        if (Settings.ThemeVersion < 2)
        {
            Settings.Theme = "Light";
            Settings.ThemeVersion = 2;
            // A failed save is ignored; the migrated values still stay in memory, and OnExit tries
            // to save them again.
            try { SettingsService.Save(Settings); } catch { }
        }
        ApplyTheme(Settings.Theme);

        // Diagnostic: smart-fix an image and write its debug overlays, then exit.
        int dsf = Array.IndexOf(e.Args, "--debugsmartfix");
        // Needs two values after the switch: the image path, then a built-in preset id.
        if (dsf >= 0 && dsf + 2 < e.Args.Length)
        {
            Environment.SetEnvironmentVariable("AFP_DEBUG_SMARTFIX", "1");
            SettingsService.EnsureDirs();
            // First throws InvalidOperationException when no built-in preset has that id, and this
            // branch has no try/catch.
            var dp = PresetService.BuiltIn().First(p => p.Id == e.Args[dsf + 2]);
            using var ddoc = ArtworkDocument.Load(e.Args[dsf + 1]);
            ddoc.SmartFix(dp, BleedMode.Mirror);
            Shutdown(0);
            return;
        }
        // Diagnostic: validate a key string and exit with code 0 (valid) / 1 (not).
        int ck = Array.IndexOf(e.Args, "--checkkey");
        if (ck >= 0 && ck + 1 < e.Args.Length)
        {
            Shutdown(LicenseService.ValidateKey(e.Args[ck + 1]) ? 0 : 1);
            return;
        }
        // Licensing: print this machine's ID to a file (so a key can be issued against it) and exit.
        int mi = Array.IndexOf(e.Args, "--machineid");
        if (mi >= 0 && mi + 1 < e.Args.Length)
        {
            // Write failures are ignored and the exit code is 0 either way.
            try { File.WriteAllText(e.Args[mi + 1], LicenseService.MachineId); } catch { }
            Shutdown(0);
            return;
        }
        // v2.6: vector-native PDF prep. --prep input.pdf output.pdf => convert RGB/spot to CMYK, write result (exit code 0/2).
        int pv = Array.IndexOf(e.Args, "--prep");
        if (pv >= 0 && pv + 2 < e.Args.Length)
        {
            int rc = 0;
            try
            {
                // The options are fixed here, including an ink limit of 300. Only page index 0 is
                // prepared.
                var popt = new VectorPrepOptions { ConvertRgb = true, ConvertSpot = true, InkLimit = 300, RichBlack = true, EmbedFonts = true };
                var prep = VectorPrep.Prepare(e.Args[pv + 1], 0, popt, e.Args[pv + 2]);
                // The report goes next to the output with ".txt" appended, so out.pdf gives
                // out.pdf.txt. A leading "OK" or "CRASH" tells success from failure.
                File.WriteAllText(e.Args[pv + 2] + ".txt", "OK " + prep.Summary() + " UNCONVERTED: " + string.Join(" | ", prep.Unconverted) + " NOTES: " + string.Join(" | ", prep.Notes));
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(e.Args[pv + 2] + ".txt", "CRASH " + ex); } catch { }
                rc = 2;
            }
            Shutdown(rc);
            return;
        }

        // v2.4: scan a PDF's drawable objects (paths / text / pictures) and write a summary next to the file, then exit.
        int dob = Array.IndexOf(e.Args, "--objtest");
        if (dob >= 0 && dob + 2 < e.Args.Length)
        {
            int rc = 0;
            try
            {
                var objs = PdfObjects.Scan(e.Args[dob + 1], 0);
                // exercise the writer too: tag a couple of objects, then apply to a new file
                var ops = new Dictionary<int, ObjectOp>();
                // Ops are keyed by object index: the first object is deleted, the second is moved
                // by (10, -10), and the third is scaled to 0.9. Each op is added only if that many
                // objects exist.
                if (objs.Count > 0) ops[0] = new ObjectOp { Delete = true };
                if (objs.Count > 1) ops[1] = new ObjectOp { Dx = 10, Dy = -10 };
                if (objs.Count > 2) ops[2] = new ObjectOp { Sx = 0.9, Sy = 0.9 };
                var rep = PdfObjects.Apply(e.Args[dob + 1], 0, ops, e.Args[dob + 2]);
                string rp = e.Args[dob + 2] + ".txt";
                File.WriteAllText(rp, $"OK objects={objs.Count} paths={objs.Count(o => o.Kind == ObjKind.Path)} text={objs.Count(o => o.Kind == ObjKind.Text)} pictures={objs.Count(o => o.Kind == ObjKind.Picture)} forms={objs.Count(o => o.Kind == ObjKind.Form)} changed={rep.ColoursChanged}");
            }
            catch (Exception ex) { try { File.WriteAllText(e.Args[dob + 2] + ".txt", "CRASH " + ex.GetType().Name + " " + ex.Message); } catch { } rc = 2; }
            Shutdown(rc);
            return;
        }
        // Diagnostic: dump a PDF page's content-stream text to a file and exit.
        int dc = Array.IndexOf(e.Args, "--dumpcontent");
        if (dc >= 0 && dc + 2 < e.Args.Length)
        {
            try
            {
                // Import mode is enough because the document is only read, never saved.
                using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(e.Args[dc + 1], PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                var text = new System.Text.StringBuilder();
                var contents = (PdfSharp.Pdf.PdfArray)pdf.Pages[0].Contents;
                foreach (PdfSharp.Pdf.PdfItem it in contents.Elements)
                {
                    var r = it as PdfSharp.Pdf.Advanced.PdfReference;
                    // Content entries can be indirect references or direct objects, so references
                    // are resolved first. Anything that is not a dictionary with a stream is
                    // skipped.
                    var d = (r != null ? r.Value : (PdfSharp.Pdf.PdfObject)it) as PdfSharp.Pdf.PdfDictionary;
                    // Latin-1 maps each byte to exactly one char. Writing with Latin-1 again at
                    // the end gives back the original bytes.
                    if (d != null && d.Stream != null) text.Append(System.Text.Encoding.Latin1.GetString(d.Stream.UnfilteredValue)).Append("\n");
                }
                File.WriteAllText(e.Args[dc + 2], text.ToString(), System.Text.Encoding.Latin1);
            }
            catch (Exception ex) { try { File.WriteAllText(e.Args[dc + 2], "CRASH " + ex.Message); } catch { } }
            // This switch exits with 0 even when it crashed; only the file content says CRASH.
            Shutdown(0);
            return;
        }
        // v2.6: re-flowable, multi-paragraph text. --paratest input.pdf output.pdf
        //   scans text blocks, edits every editable one to a LONGER string (forcing a reflow), writes it, then rescans the output.
        int pt = Array.IndexOf(e.Args, "--paratest");
        if (pt >= 0 && pt + 2 < e.Args.Length)
        {
            int rc = 0;
            try
            {
                var paras = PdfReflow.Scan(e.Args[pt + 1], 0);
                // Each editable paragraph is keyed by its Id. ToDictionary throws
                // ArgumentException if two paragraphs share an Id, which lands in the catch below.
                var reps = paras.Where(q => q.Editable).ToDictionary(q => q.Id, q => q.Text + " and a few more words added at the end to make it longer");
                var rep = PdfReflow.Apply(e.Args[pt + 1], 0, reps, e.Args[pt + 2]);
                // The output is scanned again so the report can compare paragraph counts before
                // and after the rewrite.
                var after = PdfReflow.Scan(e.Args[pt + 2], 0);
                string rp = e.Args[pt + 2] + ".txt";
                // "first" holds at most 50 characters of the first paragraph's text, or an empty
                // string when there are no paragraphs.
                File.WriteAllText(rp, $"OK paragraphs={paras.Count} editable={paras.Count(q => q.Editable)} reflowed={rep.TextsReplaced} refused={rep.Refused.Count} linesBefore={paras.Sum(q => q.Lines)} paragraphsAfter={after.Count} first={(paras.Count > 0 ? paras[0].Text.Substring(0, Math.Min(50, paras[0].Text.Length)) : "")}");
            }
            catch (Exception ex) { try { File.WriteAllText(e.Args[pt + 2] + ".txt", "CRASH " + ex.GetType().Name + " " + ex.Message); } catch { } rc = 2; }
            Shutdown(rc);
            return;
        }

        // v2.3: scan a PDF's vector colours and text runs, apply a demo colour swap + text edit to a new file, then exit.
        int edt = Array.IndexOf(e.Args, "--edittest");
        if (edt >= 0 && edt + 2 < e.Args.Length)
        {
            int rc = 0;
            try
            {
                var (uses, runs) = PdfEdit.Scan(e.Args[edt + 1], 0);
                var swaps = new List<ColourSwap>();
                // Picks the first colour use whose Kind is not "gray". The swap target is the
                // tuple (0, 1, 1, 0).
                var cmyk = uses.FirstOrDefault(u => u.Kind != "gray");
                if (cmyk != null) swaps.Add(new ColourSwap { Key = cmyk.Key, To = (0, 1, 1, 0) }); // turn a colour red
                // Finds the most frequent run of four or more ASCII letters across editable runs.
                // GroupBy keeps first-seen order and OrderByDescending is stable, so a tie goes to
                // the word seen first.
                var word = runs.Where(r => r.Editable).SelectMany(r => System.Text.RegularExpressions.Regex.Matches(r.Text, @"[A-Za-z]{4,}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value)).GroupBy(w => w).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
                var edits = new List<TextEdit>();
                // Flips case: an all-lowercase word becomes uppercase ("logo" gives "LOGO"), and
                // anything else becomes lowercase ("Logo" gives "logo"). MatchCase limits the edit
                // to exact-case matches.
                if (word != null) edits.Add(new TextEdit { Find = word, Replace = word.ToLowerInvariant() == word ? word.ToUpperInvariant() : word.ToLowerInvariant(), MatchCase = true });
                var rep = PdfEdit.Apply(e.Args[edt + 1], 0, swaps, edits, e.Args[edt + 2]);
                string rp = e.Args[edt + 2] + ".txt";
                File.WriteAllText(rp, $"OK colours={uses.Count} runs={runs.Count} editable={runs.Count(r => r.Editable)} swapped={rep.ColoursChanged} textReplaced={rep.TextsReplaced} word={word} refused={string.Join(" | ", rep.Refused.Take(2))}");
            }
            catch (Exception ex) { try { File.WriteAllText(e.Args[edt + 2] + ".txt", "CRASH " + ex.GetType().Name + " " + ex.Message); } catch { } rc = 2; }
            Shutdown(rc);
            return;
        }

        // Diagnostic: export a PDF with a cut path (optionally smart-fixed first) and exit.
        // usage: exe --cutline in.pdf out.pdf <wIn> <hIn> [--trim] [--smartfix] [--offset mm] [--simplify mm] [--dxftol mm] [--contour]
        int ci = Array.IndexOf(e.Args, "--cutline");
        // Needs four values after the switch: input, output, width in inches and height in inches.
        // The optional flags can appear anywhere.
        if (ci >= 0 && ci + 4 < e.Args.Length)
        {
            int rc = 0;
            try
            {
                // Culture-invariant parse so a decimal-comma locale can't change what was asked for.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                double wIn = double.Parse(e.Args[ci + 3], inv), hIn = double.Parse(e.Args[ci + 4], inv);
                // Returns the number after the named flag, or dflt when the flag is absent or
                // last. A value that is not a number throws, and the catch reports it.
                double Opt(string name, double dflt)
                {
                    int k = Array.IndexOf(e.Args, name);
                    return k >= 0 && k + 1 < e.Args.Length ? double.Parse(e.Args[k + 1], inv) : dflt;
                }
                using var doc = ArtworkDocument.Load(e.Args[ci + 1]);
                // Pixels per inch come from the width alone. For example, 3000 px over 10 in gives
                // 300. The value is clamped to at least 1.
                int ppi = Math.Max(1, (int)Math.Round(doc.PixelWidth / wIn));
                // Inches become millimetres by multiplying by 25.4. The last argument is true only
                // when the longer side is over 20 in.
                var preset = PresetService.Custom(wIn * 25.4, hIn * 25.4, PresetService.StdBleedMm, PresetService.StdSafeMm, ppi, Math.Max(wIn, hIn) > 20);
                string detail = $"loaded {doc.PixelWidth}x{doc.PixelHeight}px alpha={doc.HasTransparency}";
                if (e.Args.Contains("--smartfix")) doc.SmartFix(preset, BleedMode.Mirror);
                else doc.BestFit(preset, BleedMode.Mirror);
                bool contour = e.Args.Contains("--contour");
                var cut = new CutOptions { Shape = contour ? CutShape.Contour : CutShape.RoundedRectangle, AlsoTrim = e.Args.Contains("--trim"),
                    OffsetMm = Opt("--offset", contour ? 3.175 : 0), SimplifyMm = Opt("--simplify", 0.12) };
                var res = ExportService.ExportPdf(doc, preset, e.Args[ci + 2], new PdfExportOptions { CropMarks = true, PreserveVector = false, TrialWatermark = !LicenseService.IsLicensed, Cut = cut });
                // Also compute the cut path in millimetres and report it.
                var cutMm = ExportService.BuildCutPathMm(doc, preset, cut);
                double bbH = preset.BleedBoxHeightMm;
                // DXF interchange file of the keyline, flipped to a y-up coordinate system.
                double dxftol = Opt("--dxftol", 0.03);
                // Each point becomes (x, bbH - y) to turn y-down into y-up. With bbH 100, y 10
                // becomes 90.
                File.WriteAllText(e.Args[ci + 2] + ".dxf", cutMm.Mapped((x, y) => (x, bbH - y)).ToDxf(dxftol));
                // Cut-only SVG, written only when the path is not empty.
                if (!cutMm.IsEmpty)
                {
                    var (minX, minY, maxX, maxY) = cutMm.Bounds();
                    // The viewBox starts at the origin or further out. For example, minX -1.4
                    // floors to -2, and the width is then max(bleed width, ceil maxX) - svgX, so
                    // both the bleed box and any cut outside it fit.
                    double svgX = Math.Min(0, Math.Floor(minX)), svgY = Math.Min(0, Math.Floor(minY));
                    double svgW = Math.Max(preset.BleedBoxWidthMm, Math.Ceiling(maxX)) - svgX, svgH = Math.Max(bbH, Math.Ceiling(maxY)) - svgY;
                    string svgPath = e.Args[ci + 2] + ".svg";
                    File.WriteAllText(svgPath, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{FormatMm(svgW)}mm\" height=\"{FormatMm(svgH)}mm\" viewBox=\"{FormatMm(svgX)} {FormatMm(svgY)} {FormatMm(svgW)} {FormatMm(svgH)}\">\n"
                        + $"  <g id=\"CutContour\"><path d=\"{cutMm.ToSvgPath()}\" fill=\"none\" stroke=\"#EC008C\" stroke-width=\"0.25\"/></g>\n</svg>\n",
                        new System.Text.UTF8Encoding(false));
                }
                // Anchors counts path segments whose op is 'C' or 'L', summed over every loop.
                int anchors = cutMm.Loops.Sum(l => l.Count(s => s.Op == 'C' || s.Op == 'L'));
                File.WriteAllText(e.Args[ci + 2] + ".txt", "OK " + detail + " -> " + doc.PixelWidth + "x" + doc.PixelHeight + "px\n"
                    + $"loops={cutMm.Loops.Count} anchors={anchors}\n" + string.Join("\n", res.Notes));
            }
            catch (Exception ex) { try { File.WriteAllText(e.Args[ci + 2] + ".txt", "CRASH " + ex); } catch { } rc = 2; }
            Shutdown(rc);
            return;
        }
        // A static local function so the lambdas and branches above can share it. It uses the
        // invariant culture and up to three decimals, so 3.1750 gives "3.175" and 2.0 gives "2".
        static string FormatMm(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        // Diagnostic: --audit <folder> <outfile> audits the files in a folder and writes a report, then exits.
        int au = Array.IndexOf(e.Args, "--audit");
        if (au >= 0 && au + 2 < e.Args.Length)
        {
            int rc;
            // Audit.Run's return value becomes the process exit code; an exception becomes exit
            // code 2.
            try { rc = Audit.Run(e.Args[au + 1], e.Args[au + 2]); }
            catch (Exception ex) { try { File.WriteAllText(e.Args[au + 2], "AUDIT CRASHED: " + ex); } catch { } rc = 2; }
            Shutdown(rc);
            return;
        }

        if (e.Args.Contains("--selftest"))
        {
            int rc;
            try { rc = SelfTest.Run(); }
            catch (Exception ex) { try { File.WriteAllText(SelfTest.ResultPath, "FAIL (unhandled): " + ex); } catch { } rc = 1; }
            Shutdown(rc);
            return;
        }

        // The handlers are attached only on the normal GUI path, after every diagnostic switch has
        // been ruled out.
        DispatcherUnhandledException += (_, a) =>
        {
            ErrorLog.Write(a.Exception, "Unhandled error");
            // Marking the exception handled keeps the UI running after it is logged.
            a.Handled = true;
            // The message box is wrapped so a failure while showing it cannot throw again from
            // inside the handler.
            try
            {
                MessageBox.Show("Something went wrong: " + a.Exception.Message +
                                "\n\nYour original file was not changed. Details were saved to error.log (Help menu, Open error log); please send it to support if this keeps happening.",
                                "4C ArtworkFix Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            // This event cannot stop termination; it only logs exceptions that are Exception
            // instances.
            if (a.ExceptionObject is Exception ex) ErrorLog.Write(ex, "Fatal error");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            ErrorLog.Write(a.Exception, "Background task error");
            a.SetObserved(); // don't crash the app over an async cancellation/teardown race
        };

        var w = new MainWindow();
        // Set explicitly so Application.MainWindow points at this window.
        MainWindow = w;
        w.Show();
        // The first argument that does not start with "-" and names an existing file is opened,
        // for example a file dragged onto the executable.
        var openNow = e.Args.FirstOrDefault(a => !a.StartsWith("-") && File.Exists(a));
        if (openNow != null) w.OpenPath(openNow);
    }

    public static void ApplyTheme(string theme)
    {
        // Any value other than "Light" loads Dark.xaml, yet the raw string is still stored in
        // Settings.Theme.
        var uri = new Uri("Themes/" + (theme == "Light" ? "Light" : "Dark") + ".xaml", UriKind.Relative);
        // Replaces index 0 of the merged dictionaries, so at least one merged dictionary must
        // already exist.
        Current.Resources.MergedDictionaries[0] = new ResourceDictionary { Source = uri };
        Settings.Theme = theme;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Save errors at exit are ignored so shutdown still completes.
        try { SettingsService.Save(Settings); } catch { }
        base.OnExit(e);
    }
}
