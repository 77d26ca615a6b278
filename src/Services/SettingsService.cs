/*
 * Resolves the per-user application data folder and its Projects and Temp subfolders, and keeps
 * the settings as indented JSON in that folder. Load does not throw: a missing file, an unreadable
 * file or one holding a JSON null gives default settings. Save creates the data folder itself, so
 * it does not depend on EnsureDirs running first.
 */
using System.IO;
using System.Text.Json;
using ArtworkFixPro.Models;

namespace ArtworkFixPro.Services;

/// <summary>
/// Where the app's settings, projects and temporary files live.
/// </summary>
public static class SettingsService
{
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "MIMEZA ArtworkFix Pro");
    public static string ProjectsDir => Path.Combine(AppDataDir, "Projects");
    public static string TempDir => Path.Combine(AppDataDir, "Temp");

    private static string SettingsPath => Path.Combine(AppDataDir, "settings.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        try
        {
            // A file containing just the JSON literal null deserialises to null, so the ?? falls
            // back to fresh defaults.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch { }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(AppDataDir);
        // Replaces the whole file in one write; unlike in Load, any write error reaches the
        // caller.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOpts));
    }

    /// <summary>Create the data folders if they are not there yet.</summary>
    public static void EnsureDirs()
    {
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(ProjectsDir);
        Directory.CreateDirectory(TempDir);
    }
}
