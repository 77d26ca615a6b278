using PdfSharp.Fonts;

namespace ArtworkFixPro.Services;

/// <summary>
/// Gives PDFsharp the TrueType files of the Arial faces the exporters draw with: from the Windows
/// fonts folder, or where that has none, Liberation Sans (Arial's metric twin, Debian's
/// fonts-liberation) under /usr/share/fonts.
/// </summary>
public sealed class WindowsFontResolver : IFontResolver
{
    private static readonly object Gate = new();
    private static bool _registered;

    private static readonly (string Face, string Windows, string Liberation)[] Faces =
    {
        ("Arial#", "arial.ttf", "LiberationSans-Regular.ttf"),
        ("Arial#b", "arialbd.ttf", "LiberationSans-Bold.ttf"),
        ("Arial#i", "ariali.ttf", "LiberationSans-Italic.ttf"),
        ("Arial#bi", "arialbi.ttf", "LiberationSans-BoldItalic.ttf"),
    };

    /// <summary>Installs the resolver once per process.</summary>
    public static void Register()
    {
        lock (Gate)
        {
            if (_registered) return;
            GlobalFontSettings.FontResolver = new WindowsFontResolver();
            _registered = true;
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (!familyName.Equals("Arial", StringComparison.OrdinalIgnoreCase)) return null;
        return new FontResolverInfo("Arial#" + (bold ? "b" : "") + (italic ? "i" : ""));
    }

    public byte[]? GetFont(string faceName)
    {
        var face = Faces.FirstOrDefault(f => f.Face == faceName);
        if (face.Face is null) return null;
        string win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), face.Windows);
        if (File.Exists(win)) return File.ReadAllBytes(win);
        const string shared = "/usr/share/fonts";
        string? lib = Directory.Exists(shared)
            ? Directory.EnumerateFiles(shared, face.Liberation, SearchOption.AllDirectories).FirstOrDefault()
            : null;
        return lib is null ? null : File.ReadAllBytes(lib);
    }
}
