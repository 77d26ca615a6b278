/*
 * Loads one PDF page, lets the user queue colour, word and paragraph edits, and writes an edited
 * copy. The page comes from the document's original vector layer when there is one, otherwise its
 * current one. LoadAsync scans it off the UI thread to fill the colour, text-run and paragraph
 * lists. Apply_Click gathers the queued edits and runs the paragraph pass into a temporary PDF
 * first. It then runs the colour/text pass from that file into a timestamped file under the app
 * data Edited folder. ResultPath is set and the dialog returns true only when at least one change
 * took effect; otherwise the output file is deleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ArtworkFixPro.Services;

namespace ArtworkFixPro
{
    /// <summary>
    /// Edit a ready PDF's text and colours. Colour swaps and word replacements are
    /// applied to the page; edited paragraphs are re-wrapped. Anything that could not be
    /// changed is named in the result.
    /// </summary>
    public partial class EditPdfWindow : Window
    {
        readonly ArtworkDocument _doc;
        /// <summary>
        /// Falls back to doc.Vector when OriginalVector is null, so scanning and applying both read
        /// the same file and page.
        /// </summary>
        readonly VectorLayer _src;
        /// <summary>
        /// Observable so PendingList shows each Add or Remove without rebinding.
        /// </summary>
        readonly ObservableCollection<TextEdit> _pending = new();
        List<ColourRow> _rows = new();
        List<Paragraph> _paras = new();
        /// <summary>
        /// Maps a paragraph id to its replacement text. An entry exists only while the text differs
        /// from the paragraph's original after trimming.
        /// </summary>
        readonly Dictionary<int, string> _paraEdits = new();

        /// <summary>Set to the edited PDF when the user clicks Keep these edits.</summary>
        public string? ResultPath { get; private set; }

        public EditPdfWindow(ArtworkDocument doc)
        {
            InitializeComponent();
            _doc = doc;
            _src = doc.OriginalVector ?? doc.Vector;
            PendingList.ItemsSource = _pending;
            Loaded += async (_, _) => await LoadAsync();
        }

        /// <summary>
        /// Builds a preview brush from colour values assumed to be in 0..1; each value is clamped
        /// before scaling to a byte.
        /// </summary>
        static Brush SwatchFor(ColourUse u)
        {
            static byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0.0, 1.0) * 255.0);
            Color c = u.Kind switch
            {
                "rgb"  => Color.FromRgb(B(u.Values[0]), B(u.Values[1]), B(u.Values[2])),
                "gray" => Color.FromRgb(B(u.Values[0]), B(u.Values[0]), B(u.Values[0])),
                "cmyk" => Color.FromRgb(
                    B((1 - u.Values[0]) * (1 - u.Values[3])),
                    B((1 - u.Values[1]) * (1 - u.Values[3])),
                    B((1 - u.Values[2]) * (1 - u.Values[3]))),
                _ => Color.FromRgb(0xBE, 0xBE, 0xBE)          // pattern / unknown
            };
            return new SolidColorBrush(c);
        }

        async Task LoadAsync()
        {
            StatusText.Text = "Reading the page…";
            try
            {
                // Scan runs on the thread pool; after the await, execution resumes on the UI
                // thread, so the list controls can be set directly.
                var (colours, runs) = await Task.Run(() =>
                    PdfEdit.Scan(_src.PdfPath, _src.PageIndex));

                _rows = colours.Select(u => new ColourRow { Use = u, Swatch = SwatchFor(u) }).ToList();
                ColourList.ItemsSource = _rows;
                if (_rows.Count == 0)
                {
                    NoColours.Text = "No colours were found in the page content " +
                                     "(the artwork may be pictures only).";
                    NoColours.Visibility = Visibility.Visible;
                }

                // A run's label is its font plus text, so runs with the same font and text are
                // listed once. Text longer than 90 characters is cut to 87 plus an ellipsis.
                var seen = new HashSet<string>();
                foreach (var r in runs)
                {
                    var line = $"{r.Font}:  " +
                               (r.Text.Length > 90 ? r.Text[..87] + "…" : r.Text) +
                               (r.Editable ? "" : "   (cannot be edited)");
                    if (seen.Add(line)) RunsList.Items.Add(line);
                }
                if (RunsList.Items.Count == 0)
                    RunsList.Items.Add("No text was found on this page.");

                // Paragraph editor — lists the paragraphs that can be rewritten and re-wrapped.
                try
                {
                    // Paragraph scanning is separate: if it throws, the catch below ignores it,
                    // and the colour and word lists stay usable.
                    _paras = await Task.Run(() =>
                        PdfReflow.Scan(_src.PdfPath, _src.PageIndex));
                    foreach (var p in _paras) ParaList.Items.Add(p);
                    ParaBox.Visibility = _paras.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                catch { /* the old editor still works without the paragraph list */ }
                StatusText.Text = "";
            }
            catch (Exception ex)
            {
                StatusText.Text = "";
                // Any failure in the main scan shows the exception type name only, then closes the
                // window without a result.
                MessageBox.Show(this, "The page could not be read for editing (" +
                    ex.GetType().Name + "). It may be encrypted or unusual.",
                    "Edit PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
        }

        /// <summary>
        /// Shows a pending edit for the paragraph if one exists, else its original text. Paragraphs
        /// that are not editable disable both the box and the Set button.
        /// </summary>
        void ParaList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ParaList.SelectedItem is Paragraph pg)
            {
                ParaBoxText.IsEnabled = pg.Editable;
                ParaSet.IsEnabled = pg.Editable;
                ParaBoxText.Text = _paraEdits.TryGetValue(pg.Id, out var v) ? v : pg.Text;
                ParaCount.Text = pg.Editable ? $"{pg.Lines} lines now" : "";
            }
            else
            {
                ParaBoxText.IsEnabled = false;
                ParaSet.IsEnabled = false;
                ParaBoxText.Text = "";
            }
        }

        void ParaSet_Click(object sender, RoutedEventArgs e)
        {
            if (ParaList.SelectedItem is not Paragraph pg) return;
            // Trimmed comparison, so a change that only adds or removes surrounding whitespace
            // drops the edit. The text is stored untrimmed.
            if (ParaBoxText.Text.Trim() == pg.Text.Trim())
                _paraEdits.Remove(pg.Id);              // unchanged: do not re-wrap it
            else
                _paraEdits[pg.Id] = ParaBoxText.Text;
            ParaCount.Text = _paraEdits.ContainsKey(pg.Id) ? "will be re-wrapped" : "unchanged";
        }

        void AddText_Click(object sender, RoutedEventArgs e)
        {
            // An empty Find is ignored, but an empty Replace is allowed and queued as typed.
            if (FindBox.Text.Length == 0) return;
            _pending.Add(new TextEdit
            {
                Find = FindBox.Text,
                Replace = ReplaceBox.Text,
                MatchCase = ChkCase.IsChecked == true,
                FitWidth = ChkFit.IsChecked == true
            });
            FindBox.Clear();
            ReplaceBox.Clear();
        }

        void RemoveText_Click(object sender, RoutedEventArgs e)
        {
            if (PendingList.SelectedItem is TextEdit te) _pending.Remove(te);
        }

        /// <summary>
        /// Parses with the invariant culture first, so "95.5" works in any locale, then with the
        /// current culture, so "95,5" works where a comma is the decimal mark. A trailing % is
        /// stripped, and the range check is left to the caller.
        /// </summary>
        static bool TryPct(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // accept "95", "95.5" or "95%"
            return double.TryParse(s.Trim().TrimEnd('%'),
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out v)
                || double.TryParse(s.Trim().TrimEnd('%'),
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.CurrentCulture, out v);
        }

        /// <summary>
        /// Validates every colour row before anything is written; one bad row aborts the whole
        /// apply.
        /// </summary>
        async void Apply_Click(object sender, RoutedEventArgs e)
        {
            var swaps = new List<ColourSwap>();
            foreach (var row in _rows)
            {
                var fields = new[] { row.C, row.M, row.Y, row.K };
                // A row with all four fields blank means no change. A partly filled row fails
                // TryPct on the blank field and triggers the message below.
                if (fields.All(string.IsNullOrWhiteSpace)) continue;     // left alone
                var vals = new double[4];
                bool ok = true;
                for (int i = 0; i < 4; i++)
                    if (!TryPct(fields[i], out vals[i]) || vals[i] < 0 || vals[i] > 100) { ok = false; break; }
                if (!ok)
                {
                    MessageBox.Show(this, "Fill in all four values (0 to 100) for " +
                        row.Use.Describe() + ", or clear them.", "Edit PDF",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Percentages become fractions, so "20","0","0","100" gives To = (0.2, 0, 0, 1).
                swaps.Add(new ColourSwap
                {
                    Key = row.Use.Key,
                    To = (vals[0] / 100.0, vals[1] / 100.0, vals[2] / 100.0, vals[3] / 100.0)
                });
            }

            // Copies the pending list, so the unqueued Find text below is used for this apply
            // without being added to _pending.
            var texts = _pending.ToList();
            // A word still sitting in the Find box counts as an edit too — no need to
            // remember to click Add first.
            if (FindBox.Text.Length > 0)
                texts.Add(new TextEdit { Find = FindBox.Text, Replace = ReplaceBox.Text,
                                         MatchCase = ChkCase.IsChecked == true,
                                         FitWidth = ChkFit.IsChecked == true });

            // Paragraph edit in progress.
            if (ParaList.SelectedItem is Paragraph cur && ParaBoxText.IsEnabled &&
                ParaBoxText.Text.Trim() != cur.Text.Trim())
                _paraEdits[cur.Id] = ParaBoxText.Text;

            if (swaps.Count == 0 && texts.Count == 0 && _paraEdits.Count == 0)
            {
                MessageBox.Show(this, "Nothing to change yet: enter new CMYK values for a " +
                    "colour, or add a text replacement.", "Edit PDF",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dir = Path.Combine(SettingsService.AppDataDir, "Edited");
            Directory.CreateDirectory(dir);
            var baseName = Path.GetFileNameWithoutExtension(_doc.SourcePath);
            // The name is timestamped to the second, so earlier outputs in the Edited folder are
            // kept.
            string outPath = Path.Combine(dir,
                $"{baseName}-edited-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");

            ApplyBtn.IsEnabled = false;
            StatusText.Text = "Applying…";
            // rep is assigned on every path that leaves the try normally, which is why it is
            // dereferenced with ! below.
            PdfEditReport? rep = null, repPara = null;      // colour/text pass, paragraph pass
            string? tmpPara = null;
            try
            {
                // Paragraph pass first, then the colour/text pass.
                var from = _src.PdfPath; int pg = _src.PageIndex;
                // The paragraph pass reads the source page and writes a temporary file, and the
                // next pass then reads page 0 of that file. The dictionary is copied, so the
                // background task never sees later UI changes to _paraEdits.
                if (_paraEdits.Count > 0)
                {
                    tmpPara = Path.Combine(dir, $"{baseName}-para-{Guid.NewGuid():N}.pdf");
                    var edits = new Dictionary<int, string>(_paraEdits);
                    repPara = await Task.Run(() =>
                        PdfReflow.Apply(_src.PdfPath, _src.PageIndex, edits, tmpPara));
                    from = tmpPara; pg = 0;
                }
                if (swaps.Count > 0 || texts.Count > 0)
                {
                    rep = await Task.Run(() =>
                        PdfEdit.Apply(from, pg, swaps, texts, outPath));
                }
                else
                {
                    // Only paragraph edits were made, so the re-wrapped file becomes the output,
                    // with an empty report for the colour/text pass. The check at the top of the
                    // method rules out reaching here with no edits at all.
                    File.Copy(from, outPath, overwrite: true);
                    rep = new PdfEditReport();
                }
                // The temporary file is removed here, or in the catch when either pass throws.
                if (tmpPara != null) try { File.Delete(tmpPara); } catch { }
            }
            catch (Exception ex)
            {
                if (tmpPara != null) try { File.Delete(tmpPara); } catch { }
                StatusText.Text = "";
                ApplyBtn.IsEnabled = true;
                MessageBox.Show(this, "The edit could not be applied (" + ex.GetType().Name +
                    "). Your file was not changed.", "Edit PDF",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var notes = new List<string>();
            // Paragraph results are reported before word results, and refusals from each pass
            // follow that pass's counts.
            if (rep!.ColoursChanged > 0) notes.Add($"{rep.ColoursChanged} colour use(s) changed.");
            if (repPara != null && repPara.TextsReplaced > 0)
                notes.Add($"{repPara.TextsReplaced} paragraph(s) re-wrapped to their original width.");
            if (repPara != null) notes.AddRange(repPara.Refused.Select(r => "Not changed: " + r + "."));
            if (rep.TextsReplaced > 0)
                notes.Add($"{rep.TextsReplaced} piece(s) of text replaced. Word replacements are not " +
                          "re-flowed (use Paragraphs for that): check the preview if the new text is " +
                          "a different length.");
            notes.AddRange(rep.Refused.Select(r => "Not changed: " + r + "."));
            int paraChanged = repPara?.TextsReplaced ?? 0;
            // Counts only changes actually made; refusals alone still mean nothing was changed.
            if (rep.ColoursChanged == 0 && rep.TextsReplaced == 0 && paraChanged == 0)
                notes.Add("Nothing matched, so nothing was changed.");

            MessageBox.Show(this, string.Join("\n\n", notes), "Edit PDF",
                MessageBoxButton.OK, MessageBoxImage.Information);

            if (rep.ColoursChanged == 0 && rep.TextsReplaced == 0 && paraChanged == 0)
            {
                // Nothing matched, so the empty output is removed and the window stays open for
                // another try.
                try { File.Delete(outPath); } catch { }
                ApplyBtn.IsEnabled = true;
                StatusText.Text = "";
                return;
            }

            ResultPath = outPath;
            // Setting DialogResult on a modal window closes it and returns true to the caller,
            // which reads ResultPath.
            DialogResult = true;
        }

        /// <summary>
        /// Closing without Apply leaves ResultPath null.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
