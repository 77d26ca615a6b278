/*
 * Lets the user edit the individual drawing objects of one PDF page: move them, resize them,
 * delete them, and open embedded groups to edit the objects inside. Each level is scanned into a
 * list of PageObjects. Clickable rectangles are overlaid on a 110 DPI render of the page. Edits
 * pile up as per-object ObjectOps in _ops, keyed by object Id. After each edit, RefreshAsync
 * applies all pending ops to a temporary preview file and renders that file again. Moving between
 * group levels first folds the current edits into a new working file, so the next level is scanned
 * from the edited result. Apply copies the final working file into the app's "Edited" folder and
 * reports its path through ResultPath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

/// <summary>
/// Lets the user select, move, resize, delete and un-cover individual drawing objects
/// of a PDF page, at any depth of embedded group.
/// </summary>
public partial class ObjectEditWindow : Window
{
    /// <summary>
    /// Render resolution of the preview. Scale turns PDF points into preview pixels: 110 / 72 ≈
    /// 1.528 pixels per point. The overlay rectangles only line up with the picture because both
    /// use this same DPI.
    /// </summary>
    private const double RenderDpi = 110;
    private const double Scale = RenderDpi / 72.0;

    /// <summary>
    /// Gives the source file name used for the output, in Apply_Click.
    /// </summary>
    private readonly ArtworkDocument _doc;
    /// <summary>
    /// The unedited source page: OriginalVector when the document has one, otherwise Vector. Reset
    /// goes back to this file and page.
    /// </summary>
    private readonly VectorLayer _src;

    /// <summary>
    /// Objects found at the current level. FindCovers and RefreshListText index this list by object
    /// Id, so they rely on each Id matching the object's position in the list.
    /// </summary>
    private List<PageObject> _objects = new();
    /// <summary>
    /// Pending edits per object Id, measured from the objects as scanned from _work. An entry may
    /// exist and still be an identity (no change).
    /// </summary>
    private Dictionary<int, ObjectOp> _ops = new();
    /// <summary>
    /// Undo stack of deep copies of _ops, newest last, holding at most 60 entries.
    /// </summary>
    private readonly List<Dictionary<int, ObjectOp>> _undo = new();
    private string _work = "";                  // the level currently shown
    private readonly List<string> _path = new(); // group names we have gone into
    /// <summary>
    /// Left and top edges of the visible page area, in PDF points. They are the origin used to turn
    /// PDF coordinates into overlay canvas coordinates.
    /// </summary>
    private double _cropX1, _cropY2;
    private readonly HashSet<int> _selected = new();
    private readonly Dictionary<int, System.Windows.Shapes.Rectangle> _rects = new();
    /// <summary>
    /// Preview output with a random eight-character suffix. It is rewritten on every refresh and
    /// deleted when the window closes.
    /// </summary>
    private readonly string _tmp = Path.Combine(SettingsService.TempDir, "objedit-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
    /// <summary>
    /// _busy blocks level changes and queues refreshes. _dirty records that a refresh was asked for
    /// while one was already running. _syncing stops list-selection events from feeding back into
    /// _selected.
    /// </summary>
    private bool _busy;
    private bool _dirty;
    private bool _syncing;
    /// <summary>
    /// Page index inside _work. It becomes 0 after a commit, because the file that Apply writes is
    /// read back at page 0.
    /// </summary>
    private int _page;
    private bool _committed;        // edits have already been folded into _work
    private int _version;

    /// <summary>
    /// Set only when Apply succeeds, and only just before DialogResult is set to true.
    /// </summary>
    public string? ResultPath { get; private set; }

    public ObjectEditWindow(ArtworkDocument doc)
    {
        InitializeComponent();
        _doc = doc;
        _src = doc.OriginalVector ?? doc.Vector;
        _work = _src.PdfPath;
        _page = _src.PageIndex;

        // Loading waits until the window is shown, because it fills controls and sizes the
        // overlay.
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) =>
        {
            // Deleting the preview file may fail, for example if it was never written. Any such
            // error is ignored.
            try { File.Delete(_tmp); } catch { }
        };
    }

    /// <summary>
    /// Clones each op, so a snapshot is not changed when the live ops are edited later.
    /// </summary>
    private static Dictionary<int, ObjectOp> CopyOps(Dictionary<int, ObjectOp> d)
        => d.ToDictionary(k => k.Key, k => k.Value.Clone());

    private async Task LoadAsync()
    {
        SetBusy(true);
        try
        {
            // Scans on a worker thread. It passes a copy of the group path so the list cannot
            // change under the scan.
            _objects = await Task.Run(() => PdfObjects.Scan(_work, _page, _path.ToList()));

            // The crop box is what a viewer shows, so that is the page the user sees.
            using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(_work, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                // Clamps the page index to the last page in case the file has fewer pages than
                // expected.
                var pg = doc.Pages[Math.Min(_page, doc.Pages.Count - 1)];
                var mb = pg.MediaBox;
                var cb = pg.CropBox;
                // A crop box smaller than 1 pt in either direction is treated as absent, and the
                // media box is used instead.
                var visible = cb.Width > 1 && cb.Height > 1;
                // Keeps only the part of the crop box that lies inside the media box. For example,
                // crop X1 = −10 with media X1 = 0 gives 0; crop Y2 = 900 with media Y2 = 842 gives
                // 842.
                _cropX1 = visible ? Math.Max(cb.X1, mb.X1) : mb.X1;
                _cropY2 = visible ? Math.Min(cb.Y2, mb.Y2) : mb.Y2;
            }

            foreach (var o in _objects)
                ObjList.Items.Add(new Item { Id = o.Id, Text = Describe(o) });

            if (_objects.Count == 0)
                StatusText.Text = "No objects were found directly on this page (it may be one embedded group or a picture).";

            // Renders first. BuildOverlay only draws rectangles and does not depend on the
            // picture, but the overlay canvas is sized from the rendered bitmap.
            await RenderAsync(_work, _page);
            BuildOverlay();
            UpdateGroupUi();
        }
        catch (Exception ex)
        {
            // Any failure while reading the page closes the editor. Nothing has been written to
            // the source at that point.
            MessageBox.Show(this, "The page could not be read for editing (" + ex.GetType().Name +
                "). It may be encrypted or unusual.", "Edit PDF objects",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Paths and other non-text kinds show their size in millimetres, converted at 25.4 / 72 mm per
    /// point. For example, 144 × 72 pt shows as "50.8 × 25.4 mm".
    /// </summary>
    private static string Describe(PageObject o) => o.Kind switch
    {
        ObjKind.Text => o.Label,
        ObjKind.Picture => o.Label,
        ObjKind.Form => o.Label,
        _ => $"{o.Label}  ({o.Width * 25.4 / 72:0.#} × {o.Height * 25.4 / 72:0.#} mm)"
    };

    private async Task RenderAsync(string pdf, int page)
    {
        // Decoding and PNG encoding run on a worker thread. Only the raw bytes come back to the UI
        // thread.
        var bytes = await Task.Run(() =>
        {
            using var ms = new MemoryStream(File.ReadAllBytes(pdf));
            using var bmp = PDFtoImage.Conversion.ToImage(ms, page, options: new PDFtoImage.RenderOptions(
                Dpi: (int)RenderDpi, WithAnnotations: false, WithFormFill: false,
                WithAspectRatio: false, Rotation: PDFtoImage.PdfRotation.Rotate0,
                AntiAliasing: PDFtoImage.PdfAntiAliasing.All));
            using var img = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        });

        var bi = new System.Windows.Media.Imaging.BitmapImage();
        bi.BeginInit();
        // OnLoad reads the whole stream during EndInit. Freeze then makes the bitmap read-only and
        // usable across threads.
        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bi.StreamSource = new MemoryStream(bytes);
        bi.EndInit();
        bi.Freeze();
        PageImage.Source = bi;
        // The overlay and grid are sized to the bitmap's pixel size, so canvas units equal preview
        // pixels and match Scale.
        Overlay.Width = bi.PixelWidth;
        Overlay.Height = bi.PixelHeight;
        PageGrid.Width = bi.PixelWidth;
        PageGrid.Height = bi.PixelHeight;
    }

    private void SetBusy(bool on)
    {
        _busy = on;
        Busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Rebuilds the preview file. Calls that arrive while it is working are
    /// remembered and run again, so rapid clicks never lag behind.</summary>
    private async Task RefreshAsync()
    {
        // A call that arrives during a refresh only marks _dirty. The running loop below picks the
        // change up on its next pass.
        if (_busy) { _dirty = true; return; }
        SetBusy(true);
        try
        {
            do
            {
                _dirty = false;
                // Takes a copy of the ops and path. Edits made during the await then change
                // neither what is written nor the live data being read.
                var snapshot = CopyOps(_ops);
                var path = _path.ToList();
                await Task.Run(() => PdfObjects.Apply(_work, _page, path, snapshot, _tmp));
                // The preview file holds the edited page at index 0.
                await RenderAsync(_tmp, 0);
            } while (_dirty);

            // The overlay and the cover check run once, after the last pass, so they match the
            // newest ops.
            BuildOverlay();
            CheckCovers();
        }
        catch (Exception ex)
        {
            StatusText.Text = "The preview could not be updated (" + ex.GetType().Name + ").";
        }
        finally { SetBusy(false); }
    }

    private void UpdateGroupUi()
    {
        PathText.Visibility = _path.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Group names are shown without their leading slash.
        PathText.Text = "Inside: page › " + string.Join(" › ", _path.Select(n => n.TrimStart('/')));
        BackBtn.Visibility = _path.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var sel = _selected.Count == 1 ? _objects.FirstOrDefault(o => o.Id == _selected.First()) : null;
        // Opening a group is offered only when exactly one object is selected and it is a group
        // (ObjKind.Form).
        OpenGroupBtn.Visibility = sel?.Kind == ObjKind.Form ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Writes the current level's edits into its working file and clears them,
    /// so one deep edit never loses what was done at the level it was entered from.</summary>
    private async Task CommitAsync()
    {
        // Identity ops are left out. If none remain, _work, _committed and the undo history are
        // left untouched.
        var real = _ops.Where(k => !k.Value.IsIdentity).ToDictionary(k => k.Key, k => k.Value.Clone());
        if (real.Count == 0)
            return;             // nothing to fold in; the same file is still right

        // Each commit writes a new file, so the level it was made from can still be read while
        // writing.
        var next = Path.Combine(SettingsService.TempDir, "objwork-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
        var path = _path.ToList();
        var from = _work;
        var pg = _page;
        await Task.Run(() => PdfObjects.Apply(from, pg, path, real, next));
        _work = next;
        // The output is read at page 0. The ops and undo snapshots are cleared because they refer
        // to objects of the old file.
        _page = 0;
        _committed = true;
        _version++;
        _ops = new Dictionary<int, ObjectOp>();
        _undo.Clear();
    }

    /// <summary>Commits the current level and moves to a different one, then reloads.</summary>
    private async Task GoToLevelAsync(Action change)
    {
        // Level changes are refused while busy, so a commit never runs at the same time as a
        // refresh.
        if (_busy) return;
        SetBusy(true);
        try
        {
            // Commits before change() runs, so the edits are written at the level they were made
            // on. If the commit throws, the path stays unchanged.
            await CommitAsync();
            change();
            _selected.Clear();
            _ops = new Dictionary<int, ObjectOp>();
            _undo.Clear();

            // Clears the list, status and cover button before LoadAsync refills them for the new
            // level.
            ObjList.Items.Clear();
            StatusText.Text = "";
            UncoverBtn.Visibility = Visibility.Collapsed;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "That group could not be opened (" + ex.GetType().Name + ").";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OpenGroup_Click(object sender, RoutedEventArgs e)
    {
        var sel = _selected.Count == 1 ? _objects.FirstOrDefault(o => o.Id == _selected.First()) : null;
        if (sel == null || sel.Kind != ObjKind.Form) return;

        // Reads the group name and use count before the level change, because the change clears
        // the selection.
        var name = sel.FormName;
        var uses = sel.FormUses;
        await GoToLevelAsync(() => _path.Add(name));
        // Set after the load, because GoToLevelAsync clears the status line before loading.
        if (uses > 1)
            StatusText.Text = $"This group is drawn {uses} times on the page. A change made inside it applies to every copy.";
    }

    private async void Back_Click(object sender, RoutedEventArgs e)
    {
        // At the top level there is no level to go back to, so nothing happens.
        if (_path.Count == 0) return;
        await GoToLevelAsync(() => _path.RemoveAt(_path.Count - 1));
    }

    // ------------------------------------------------------ overlay & selection

    /// <summary>The object's bounds with its pending move/resize applied, in PDF points.</summary>
    private (double X0, double Y0, double X1, double Y1) Current(PageObject o)
    {
        // With no op, the scanned bounds are returned unchanged.
        if (!_ops.TryGetValue(o.Id, out var op))
            return (o.X0, o.Y0, o.X1, o.Y1);

        // Scaling keeps the centre fixed, and then the offset moves that centre. For example,
        // width 100 with centre 50, Sx = 1.5 and Dx = 10 gives width 150, centre 60 and bounds −15
        // to 135.
        var w = o.Width * op.Sx;
        var h = o.Height * op.Sy;
        var cx = o.CenterX + op.Dx;
        var cy = o.CenterY + op.Dy;
        return (cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
    }

    private void BuildOverlay()
    {
        Overlay.Children.Clear();
        _rects.Clear();

        // Largest first, so small objects end up on top and stay clickable.
        foreach (var o in _objects.Where(o => !_ops.TryGetValue(o.Id, out var op) || !op.Delete)
                                  .OrderByDescending(o => o.Width * o.Height))
        {
            var (x0, y0, x1, y1) = Current(o);
            var rect = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(2, (x1 - x0) * Scale),
                Height = Math.Max(2, (y1 - y0) * Scale),
                Fill = System.Windows.Media.Brushes.Transparent,
                Tag = o.Id,
                Stroke = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(90, 80, 160, 255)),
                StrokeThickness = 0.6,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Flips PDF's upward y axis into the canvas's downward one. For example, _cropY2 = 800
            // and y1 = 700 put the top edge at 100 × 1.528 ≈ 152.8 px.
            System.Windows.Controls.Canvas.SetLeft(rect, (x0 - _cropX1) * Scale);
            System.Windows.Controls.Canvas.SetTop(rect, (_cropY2 - y1) * Scale);
            rect.MouseLeftButtonDown += Rect_Down;
            rect.MouseEnter += (_, _) =>
            {
                // A light hover tint is shown only on unselected rectangles, so it does not hide
                // the selection colour.
                if (!_selected.Contains(o.Id))
                    rect.Fill = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(40, 80, 160, 255));
            };
            rect.MouseLeave += (_, _) =>
            {
                if (!_selected.Contains(o.Id))
                    rect.Fill = System.Windows.Media.Brushes.Transparent;
            };
            _rects[o.Id] = rect;
            Overlay.Children.Add(rect);
        }

        StyleSelection();
    }

    private void StyleSelection()
    {
        foreach (var (id, rect) in _rects)
        {
            var on = _selected.Contains(id);
            // Selected rectangles get an orange outline and fill; all others go back to the faint
            // blue outline.
            rect.Stroke = on
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 140, 40))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(90, 80, 160, 255));
            rect.StrokeThickness = on ? 2 : 0.6;
            rect.Fill = on
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 255, 140, 40))
                : System.Windows.Media.Brushes.Transparent;
        }
        UpdateSelText();
    }

    /// <summary>
    /// White boxes drawn later in the same group that now overlap the selection but did
    /// not overlap it at its original place — the most common reason an object appears
    /// missing after it was moved or resized.
    /// </summary>
    private List<int> FindCovers()
    {
        var found = new List<int>();
        foreach (var id in _selected)
        {
            // Looks up the object by index, since Ids equal list positions.
            var o = _objects[id];
            var (ax0, ay0, ax1, ay1) = Current(o);

            // Only later paths (higher Id) whose label begins with "white shape", and which are
            // not themselves selected, are tested as covers.
            foreach (var w in _objects.Where(c => c.Id > id
                && c.Kind == ObjKind.Path && c.Label.StartsWith("white shape", StringComparison.Ordinal)
                && !_selected.Contains(c.Id)))
            {
                // A cover that is already deleted hides nothing.
                if (_ops.TryGetValue(w.Id, out var wo) && wo.Delete)
                    continue;

                var (wx0, wy0, wx1, wy1) = Current(w);
                // Strict comparisons mean boxes that only touch at an edge do not count as
                // overlapping.
                var overlaps = wx0 < ax1 && wx1 > ax0 && wy0 < ay1 && wy1 > ay0;
                // Compares the cover's current bounds with the selection's scanned bounds. A box
                // that already overlapped before the edit is therefore left alone.
                var overlappedBefore = wx0 < o.X1 && wx1 > o.X0 && wy0 < o.Y1 && wy1 > o.Y0;
                // The same box found for several selected objects is listed only once.
                if (overlaps && !overlappedBefore && !found.Contains(w.Id))
                    found.Add(w.Id);
            }
        }
        return found;
    }

    private void CheckCovers()
    {
        var covers = FindCovers();
        // The Uncover button and the warning show only while at least one such box exists.
        UncoverBtn.Visibility = covers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (covers.Count > 0)
            StatusText.Text = $"{covers.Count} white box(es) drawn later now cover the selection, so it may be hidden. You can delete them.";
    }

    private async void Uncover_Click(object sender, RoutedEventArgs e)
    {
        var covers = FindCovers();
        if (covers.Count == 0) return;
        // Saves an undo snapshot before deleting, so Undo brings the boxes back.
        PushUndo();
        foreach (var id in covers)
            OpOf(id).Delete = true;
        RefreshListText();
        StatusText.Text = "";
        await RefreshAsync();
    }

    private void UpdateSelText()
    {
        UpdateGroupUi();
        if (_selected.Count == 0)
        {
            SelText.Text = "Nothing selected.";
            return;
        }

        // Reports the size of the box around all selected objects, using their edited bounds, in
        // millimetres.
        var bounds = _objects.Where(o => _selected.Contains(o.Id)).Select(Current).ToList();
        var w = (bounds.Max(b => b.X1) - bounds.Min(b => b.X0)) * 25.4 / 72;
        var h = (bounds.Max(b => b.Y1) - bounds.Min(b => b.Y0)) * 25.4 / 72;
        SelText.Text = $"{_selected.Count} selected, {w:0.#} × {h:0.#} mm";
    }

    private void Rect_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Shapes.Rectangle rect || rect.Tag is not int id) return;

        // Without Ctrl, the click replaces the selection. With Ctrl, it toggles the object: Remove
        // takes it out, and it is only added back when it was not already selected.
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
            _selected.Clear();
        if (!_selected.Remove(id) || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
            _selected.Add(id);

        SyncListFromSelection();
        StyleSelection();
        // Marks the click as handled so Overlay_Down does not also run and clear the selection.
        e.Handled = true;
    }

    private void Overlay_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A click on empty canvas clears the selection, unless Ctrl is held to keep it.
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
        {
            _selected.Clear();
            SyncListFromSelection();
            StyleSelection();
        }
    }

    private void SyncListFromSelection()
    {
        // Filling the list fires SelectionChanged. The flag makes that handler return without
        // rebuilding _selected.
        _syncing = true;
        ObjList.SelectedItems.Clear();
        foreach (Item it in ObjList.Items)
            if (_selected.Contains(it.Id))
                ObjList.SelectedItems.Add(it);
        _syncing = false;
    }

    private void ObjList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        // A change made by the user in the list replaces the whole selection with the list's
        // selected items.
        _selected.Clear();
        foreach (Item it in ObjList.SelectedItems)
            _selected.Add(it.Id);
        StyleSelection();
    }

    // ----------------------------------------------------------------- editing

    private ObjectOp OpOf(int id)
    {
        // Creates an op on first use, so edits always have an entry to change.
        if (!_ops.TryGetValue(id, out var op)) _ops[id] = op = new ObjectOp();
        return op;
    }

    private void PushUndo()
    {
        _undo.Add(CopyOps(_ops));
        // Keeps at most 60 snapshots by dropping the oldest one.
        if (_undo.Count > 60) _undo.RemoveAt(0);
    }

    /// <summary>
    /// Tries the invariant culture first, so "2.5" always works. Then it tries the current culture,
    /// so an input like "2,5" is also read on systems that use a decimal comma.
    /// </summary>
    private static bool TryParseNumber(string s, out double v)
        => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
           || double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out v);

    private bool NeedSelection()
    {
        if (_selected.Count > 0) return true;
        StatusText.Text = "Select an object first (click it on the page or in the list).";
        return false;
    }

    private async Task MoveAsync(double mmX, double mmY)
    {
        if (!NeedSelection()) return;
        PushUndo();
        foreach (var id in _selected)
        {
            var op = OpOf(id);
            // Converts millimetres to points at 72 / 25.4 per mm, so 2.5 mm ≈ 7.09 pt. Offsets add
            // up over repeated moves.
            op.Dx += mmX * 72.0 / 25.4;
            // Positive Y moves up, because PDF's y axis points up.
            op.Dy += mmY * 72.0 / 25.4;
        }
        StatusText.Text = "";
        await RefreshAsync();
    }

    private async void MoveBy_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseNumber(MoveX.Text, out var x) || !TryParseNumber(MoveY.Text, out var y))
        {
            StatusText.Text = "Type the distances in millimetres, for example 2.5 or -4.";
            return;
        }
        await MoveAsync(x, y);
    }

    /// <summary>
    /// A missing, non-numeric, zero or negative step falls back to 1 mm.
    /// </summary>
    private double Step => TryParseNumber(StepBox.Text, out var v) && v > 0 ? v : 1.0;

    private async void Nudge_Left(object sender, RoutedEventArgs e) => await MoveAsync(-Step, 0);
    private async void Nudge_Right(object sender, RoutedEventArgs e) => await MoveAsync(Step, 0);
    private async void Nudge_Up(object sender, RoutedEventArgs e) => await MoveAsync(0, Step);
    private async void Nudge_Down(object sender, RoutedEventArgs e) => await MoveAsync(0, -Step);

    private async void Scale_Click(object sender, RoutedEventArgs e)
    {
        if (!NeedSelection()) return;
        // Scales outside 5–1000 % are refused before any undo snapshot is taken.
        if (!TryParseNumber(ScaleBox.Text, out var pct) || pct < 5 || pct > 1000)
        {
            StatusText.Text = "Type a percentage between 5 and 1000, for example 110.";
            return;
        }

        var f = pct / 100.0;
        PushUndo();

        var chosen = _objects.Where(o => _selected.Contains(o.Id)).ToList();
        var bounds = chosen.Select(Current).ToList();
        // The centre of the selection's current combined bounds.
        var ccx = (bounds.Min(b => b.X0) + bounds.Max(b => b.X1)) / 2;
        var ccy = (bounds.Min(b => b.Y0) + bounds.Max(b => b.Y1)) / 2;

        foreach (var o in chosen)
        {
            var op = OpOf(o.Id);
            // Every object grows around the group's centre, so their relative
            // positions fit together exactly as they did before.
            var newCx = f * (o.CenterX + op.Dx - ccx) + ccx;
            var newCy = f * (o.CenterY + op.Dy - ccy) + ccy;
            // Scale factors multiply, so 110 % applied twice gives 1.21.
            op.Sx *= f;
            op.Sy *= f;
            op.Dx = newCx - o.CenterX;
            op.Dy = newCy - o.CenterY;
        }
        StatusText.Text = "";
        await RefreshAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e) => await DeleteSelectedAsync();

    private async Task DeleteSelectedAsync()
    {
        if (!NeedSelection()) return;
        PushUndo();
        foreach (var id in _selected)
            OpOf(id).Delete = true;
        foreach (var it in ObjList.Items.Cast<Item>().ToList())
            if (_selected.Contains(it.Id))
                it.Text = "(deleted) " + it.Text.Replace("(deleted) ", "");
        ObjList.Items.Refresh();
        // Deleted objects have no rectangle, so the selection is cleared.
        _selected.Clear();
        SyncListFromSelection();
        StatusText.Text = "";
        await RefreshAsync();
    }

    private async void Undo_Click(object sender, RoutedEventArgs e) => await UndoAsync();

    private async Task UndoAsync()
    {
        if (_undo.Count == 0)
        {
            StatusText.Text = "Nothing to undo.";
            return;
        }
        // The popped snapshot becomes the live ops as is; no other reference to it remains.
        _ops = _undo[_undo.Count - 1];
        _undo.RemoveAt(_undo.Count - 1);
        RefreshListText();
        await RefreshAsync();
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        // After a commit or inside a group, the pending ops alone cannot restore the page, so
        // Reset reloads the source file at the top level. Like a level change, that is ignored
        // while a refresh or load is running.
        if (_committed || _path.Count > 0)
        {
            if (_busy) return;
            _work = _src.PdfPath;
            _page = _src.PageIndex;
            _path.Clear();
            _committed = false;
            _selected.Clear();
            _ops = new Dictionary<int, ObjectOp>();
            _undo.Clear();
            ObjList.Items.Clear();
            await LoadAsync();
            return;
        }

        // With no ops there is nothing to reset. Otherwise an undo snapshot is taken first, so
        // Reset itself can be undone.
        if (_ops.Count == 0) return;
        PushUndo();
        _ops.Clear();
        RefreshListText();
        await RefreshAsync();
    }

    private void RefreshListText()
    {
        foreach (Item it in ObjList.Items)
        {
            var o = _objects[it.Id];
            var del = _ops.TryGetValue(it.Id, out var op) && op.Delete;
            // Rebuilds each label from the object and its current delete flag. Used after the ops
            // are swapped wholesale.
            it.Text = (del ? "(deleted) " : "") + Describe(o);
        }
        // Items are plain objects that raise no change events, so the list has to be refreshed to
        // show the new text.
        ObjList.Items.Refresh();
    }

    private async void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys are left to text boxes while one has focus, so arrow keys and Delete edit the typed
        // text there.
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox)
            return;

        // Holding Shift multiplies the step by five. For example, a 1 mm step becomes 5 mm.
        var step = Step * ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? 5 : 1);
        switch (e.Key)
        {
            case System.Windows.Input.Key.Left: await MoveAsync(-step, 0); e.Handled = true; break;
            case System.Windows.Input.Key.Right: await MoveAsync(step, 0); e.Handled = true; break;
            case System.Windows.Input.Key.Up: await MoveAsync(0, step); e.Handled = true; break;
            case System.Windows.Input.Key.Down: await MoveAsync(0, -step); e.Handled = true; break;
            case System.Windows.Input.Key.Delete: await DeleteSelectedAsync(); e.Handled = true; break;
            case System.Windows.Input.Key.Z when (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0:
                await UndoAsync(); e.Handled = true; break;
        }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Refuses only when nothing has been committed and every pending op is an identity.
        if (!_committed && _ops.Values.All(o => o.IsIdentity))
        {
            StatusText.Text = "Nothing has been changed yet.";
            return;
        }

        var dir = Path.Combine(SettingsService.AppDataDir, "Edited");
        Directory.CreateDirectory(dir);
        // A date-and-time suffix keeps each output file name distinct, down to the second.
        var outPath = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(_doc.SourcePath)}-edited-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");

        ApplyBtn.IsEnabled = false;
        try
        {
            // Folds in any edits not yet committed. _work then holds the finished page, and only
            // that copy is saved; the source file is never written.
            await CommitAsync();
            File.Copy(_work, outPath, overwrite: true);
            ResultPath = outPath;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The button is enabled again so the user can retry after the error.
            ApplyBtn.IsEnabled = true;
            MessageBox.Show(this, "The changes could not be applied (" + ex.GetType().Name + "). Your file was not changed.",
                "Edit PDF objects", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A list entry. ToString supplies the text shown, so changing Text needs an Items.Refresh to
    /// appear.
    /// </summary>
    private sealed class Item
    {
        public int Id { get; init; }
        public string Text { get; set; } = "";
        public override string ToString() => Text;
    }
}
