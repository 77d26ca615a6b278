/*
 * Polls a watched folder on a timer and sends each finished, supported artwork file through
 * BatchService.Run, writing results to a separate output folder. Each tick runs ProcessPending,
 * which takes files oldest-created first, skips temporary names and unsupported extensions, and
 * waits until a file's size matches across two ticks. Handle then moves the original into
 * Processed or Failed without overwriting, and appends CSV rows to the output folder's log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ArtworkFixPro.Services;

/// <summary>
/// Watches a folder and preflights + fixes + exports every new artwork file automatically.
/// Good for shops that receive PDF/JPG from many customers all day. Originals move to Processed/.
/// </summary>
public sealed class HotFolderService : IDisposable
{
    public static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg",".jpeg",".png",".tif",".tiff",".bmp",".gif",".webp",".pdf",".ai",".svg",".psd",".eps" };

    private readonly string _input, _output;
    private readonly BatchOptions _template;
    private readonly Action<string> _log;
    /// <summary>
    /// Last seen length per path; a file counts as stable only when a tick sees the same length as
    /// the one before.
    /// </summary>
    private readonly Dictionary<string, long> _stable = new(StringComparer.OrdinalIgnoreCase);
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Set to 1 while a pass runs, so an overlapping timer tick returns 0 instead of handling the
    /// same files twice.
    /// </summary>
    private int _busy;

    public int ProcessedCount { get; private set; }
    public int FailedCount { get; private set; }
    public string ProcessedDir => Path.Combine(_input, "Processed");
    public string FailedDir => Path.Combine(_input, "Failed");

    public HotFolderService(string input, string output, BatchOptions template, Action<string> log)
    {
        _input = Path.GetFullPath(input);
        _output = Path.GetFullPath(output);
        // The output must be a different folder from the watched one, or the
        // watcher would keep processing its own results.
        if (string.Equals(_input.TrimEnd('\\'), _output.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The output folder must be different from the folder being watched.");
        _template = template; _log = log;
    }

    public void Start(int pollSeconds = 3)
    {
        Directory.CreateDirectory(_input); Directory.CreateDirectory(_output);
        Directory.CreateDirectory(ProcessedDir); Directory.CreateDirectory(FailedDir);
        _log($"Watching {_input} and saving to {_output}");
        // Due time 0 runs the first pass immediately; the period is in milliseconds, so the
        // default 3 gives a pass every 3000 ms.
        _timer = new System.Threading.Timer(_ => ProcessPending(), null, 0, pollSeconds * 1000);
    }

    public void Dispose() { _timer?.Dispose(); _timer = null; }

    private static bool IsTemporary(string name) =>
        name.StartsWith("~", StringComparison.Ordinal) || name.StartsWith(".", StringComparison.Ordinal) ||
        name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A first sighting or a changed size only records the length and returns false. Once the size
    /// is stable, opening with FileShare.None throws while another program still holds the file,
    /// which also reads as not ready.
    /// </summary>
    private bool IsReady(string file)
    {
        try
        {
            var info = new FileInfo(file);
            if (!info.Exists || info.Length == 0) return false;
            // File still growing (being copied in) - wait until the size is stable.
            if (!_stable.TryGetValue(file, out long prevLen) || prevLen != info.Length)
            {
                _stable[file] = info.Length;
                return false;
            }
            using var probe = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public int ProcessPending()
    {
        // Exchange returns the old value, so a second caller sees 1 and leaves; the finally clears
        // the flag even when a pass throws.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return 0;
        int done = 0;
        try
        {
            if (!Directory.Exists(_input)) return 0;
            // Only the top folder is listed, so files already moved into Processed or Failed are
            // never picked up again.
            var files = Directory.EnumerateFiles(_input).OrderBy(f => File.GetCreationTimeUtc(f)).ToList();
            foreach (var f in files)
            {
                var name = Path.GetFileName(f);
                if (IsTemporary(name) || !Supported.Contains(Path.GetExtension(f))) continue;
                if (!IsReady(f)) continue;
                // Removing the entry stops the map from growing, and a later file with the same
                // name starts its stability check afresh.
                _stable.Remove(f);
                Handle(f); done++;
            }
        }
        catch (Exception ex) { _log($"Hot folder error: {ex.Message}"); }
        finally { Interlocked.Exchange(ref _busy, 0); }
        return done;
    }

    private void Handle(string file)
    {
        var name = Path.GetFileName(file);
        _log($"New file: {name}");
        // A fresh options object per file leaves the shared template unchanged and always points
        // output at this service's folder.
        var opts = new BatchOptions
        {
            Preset = _template.Preset, Fix = _template.Fix, BleedMode = _template.BleedMode,
            Export = _template.Export, AllPages = _template.AllPages, OutputFolder = _output,
            WriteReport = false            // the hot-folder log is appended per file instead
        };
        List<BatchRow> rows;
        try { rows = BatchService.Run(new[] { file }, opts); }
        catch (Exception ex) { rows = new List<BatchRow> { new() { File = name, Failed = true, Result = "FAILED: " + ex.Message } }; }

        // An empty result list counts as a failure, so rows[0] below is only read when a row
        // exists.
        bool failed = rows.Count == 0 || rows.Any(r => r.Failed);
        AppendLog(name, rows);
        if (failed)
        {
            FailedCount++;
            var why = string.Join(" ", rows.Where(r => r.Failed).Select(r => r.Result));
            var failedPath = Move(file, FailedDir);
            try { File.WriteAllText(failedPath + ".txt", why); } catch { }
            _log($"FAILED {name}: {why}");
            return;
        }
        ProcessedCount++;
        Move(file, ProcessedDir);
        var row = rows[0];
        _log($"Done {name}: score {row.Score}, {row.Result} -> {row.Output}");
    }

    private static string Move(string file, string dir)
    {
        var dest = Path.Combine(dir, Path.GetFileName(file));
        // Never overwrite: if a file with the same name is already there, add -2, -3...
        var baseName = Path.GetFileNameWithoutExtension(file);
        var ext = Path.GetExtension(file);
        int i = 2;
        // For card.pdf, with card.pdf and card-2.pdf already present, the loop settles on
        // card-3.pdf.
        while (File.Exists(dest)) { dest = Path.Combine(dir, $"{baseName}-{i}{ext}"); i++; }
        File.Move(file, dest);
        return dest;
    }

    private void AppendLog(string name, List<BatchRow> rows)
    {
        try
        {
            var csv = Path.Combine(_output, "hot-folder-log.csv");
            bool newFile = !File.Exists(csv);
            var sb = new StringBuilder();
            if (newFile) sb.Append("time,file,score,level,issues,result,output\n");
            // DefaultIfEmpty writes one "no result" row when the batch returned nothing, so every
            // handled file leaves a line.
            foreach (var r in rows.DefaultIfEmpty(new BatchRow { File = name, Failed = true, Result = "no result" }))
                sb.Append(string.Join(",", CsvField(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), CsvField(name), r.Score.ToString(CultureInfo.InvariantCulture), CsvField(r.Level), CsvField(r.Issues), CsvField(r.Result), CsvField(r.Output))).Append('\n');
            File.AppendAllText(csv, sb.ToString(), new UTF8Encoding(true));
        }
        catch { }
    }

    /// <summary>
    /// Quotes are doubled inside a quoted field, so a name like say "hi".pdf stays in one CSV
    /// column.
    /// </summary>
    internal static string CsvField(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}
