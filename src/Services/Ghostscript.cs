using System;
using System.IO;
using System.Linq;
using ImageMagick;
using Microsoft.Win32;

namespace ArtworkFixPro.Services;

/// <summary>
/// Locates Ghostscript for EPS converting. EPS is PostScript, not PDF, so ArtworkFix Pro drives the
/// free Ghostscript engine as a translator. Ghostscript is installed separately by the shop and is
/// only located here.
/// </summary>
public static class Ghostscript
{
    public const string MissingMessage =
        "Install Ghostscript (free, from ghostscript.com, the 64-bit AGPL release), restart ArtworkFix Pro and open the file again, " +
        "or save the artwork as PDF or TIFF from your design program.";

    /// <summary>
    /// Null until the first check. True is final, while false is tried again on the next
    /// TryConfigure call.
    /// </summary>
    private static bool? _available;
    private static string _binDir;

    /// <summary>Path to the Ghostscript executable, or null if it isn't installed.</summary>
    public static string ExePath()
    {
        // TryConfigure() is what sets _binDir; calling it here means a Ghostscript installed while the app
        // was already open is still found without a restart.
        if (!TryConfigure() || _binDir == null) return null;
        foreach (var name in new[] { "gswin64c.exe", "gswin32c.exe", "gs.exe" })
        {
            var p = Path.Combine(_binDir, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>True when Ghostscript is installed. Configures ImageMagick to use it.</summary>
    public static bool IsAvailable
    {
        get
        {
            // After the first answer, IsAvailable returns the cached value. A later install only
            // shows up once TryConfigure runs again, for example through ExePath.
            if (_available.HasValue) return _available.Value;
            _available = TryConfigure();
            return _available.Value;
        }
    }

    /// <summary>
    /// Finds the Ghostscript DLL via the Ghostscript installer registry keys first - HKLM and then HKCU,
    /// in both the 64- and 32-bit registry views - and then falls back to scanning Program Files for the
    /// standard install folder (gsdll64.dll). If found, points ImageMagick at that folder.
    /// </summary>
    public static bool TryConfigure()
    {
        // Once found, the registry and disk are not searched again.
        if (_available.HasValue && _available.Value) return true;

        try
        {
            // Machine-wide installs are checked before per-user ones, and the 64-bit view before
            // the 32-bit one.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                foreach (var path in new[]
                { @"SOFTWARE\GPL Ghostscript", @"SOFTWARE\Artifex\GPL Ghostscript", @"SOFTWARE\Artifex Software\GPL Ghostscript" })
                {
                    using var key = root.OpenSubKey(path);
                    if (key == null) continue;
                    // Subkeys are version names, tried newest version first (10.x before 9.x). The
                    // first whose GS_DLL file really exists wins.
                    foreach (var versionName in key.GetSubKeyNames().OrderByDescending(v => Version.TryParse(v, out var n) ? n : null))
                    {
                        using var v = key.OpenSubKey(versionName);
                        var dll = v?.GetValue("GS_DLL") as string;
                        if (dll != null && File.Exists(dll))
                        {
                            // Point ImageMagick at the binaries folder, and remember it so ExePath() can
                            // find the separate executable version of Ghostscript for the EPS converter.
                            MagickNET.SetGhostscriptDirectory(Path.GetDirectoryName(dll));
                            _binDir = Path.GetDirectoryName(dll);
                            _available = true;
                            return true;
                        }
                    }
                }
            }

            // Registry entries can go missing after an uninstall or profile change even when the
            // executable is still there - scan the standard folders and pick the newest install.
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                var gsRoot = Path.Combine(root, "gs");
                if (!Directory.Exists(gsRoot)) continue;
                // Folders under gs are version folders (gs10.02.1), tried newest version first. Only
                // a bin folder holding gsdll64.dll is accepted.
                foreach (var dir in Directory.GetDirectories(gsRoot)
                             .OrderByDescending(d => Version.TryParse(Path.GetFileName(d).TrimStart('g', 's'), out var n) ? n : null))
                {
                    var bin = Path.Combine(dir, "bin");
                    if (File.Exists(Path.Combine(bin, "gsdll64.dll")))
                    {
                        MagickNET.SetGhostscriptDirectory(bin);
                        _binDir = bin;
                        _available = true;
                        return true;
                    }
                }
            }
        }
        catch { /* registry access denied on some machines - treat as not found */ }

        // Caches the failure so IsAvailable stops searching until TryConfigure is called again.
        _available = false;
        return false;
    }
}
