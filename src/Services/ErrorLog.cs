/*
 * Appends timestamped, version-tagged exception entries to a UTF-8 log in the app data folder,
 * serialised by a shared lock and swallowing every failure so logging cannot throw.
 */
using System.IO;
using System.Text;

namespace ArtworkFixPro.Services;

/// <summary>Minimal persistent error log so field failures can be diagnosed. Rotates at ~512 KB.</summary>
public static class ErrorLog
{
    private static readonly object Gate = new();
    public static string Path => System.IO.Path.Combine(SettingsService.AppDataDir, "error.log");

    public static void Write(Exception ex, string where)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(SettingsService.AppDataDir);
                var fi = new FileInfo(Path);
                // Past 512 KB the log is renamed to .old, replacing any earlier one, so at most
                // two files exist; a failed rename is ignored and appending continues.
                if (fi.Exists && fi.Length > 512 * 1024) { try { File.Move(Path, Path + ".old", overwrite: true); } catch { } }
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("  v").Append(App.Version).Append("  ").AppendLine(where);
                sb.AppendLine(ex.ToString());
                sb.AppendLine();
                File.AppendAllText(Path, sb.ToString(), new UTF8Encoding(false));
            }
        }
        catch { /* never let logging break the app */ }
    }
}
