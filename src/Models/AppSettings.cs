using ArtworkFixPro.Services;

namespace ArtworkFixPro.Models;

/// <summary>Everything the program remembers between runs; saved as JSON by SettingsService.</summary>
public class AppSettings
{
    public string Theme { get; set; } = "Light";
    /// <summary>Below 2 on a settings file written before the light theme became the default.</summary>
    public int ThemeVersion { get; set; }
    public bool SimpleMode { get; set; }
    public bool ShowTrim { get; set; } = true;
    public bool ShowBleed { get; set; } = true;
    public bool ShowSafe { get; set; } = true;

    public string LastPresetId { get; set; } = "";
    public string DefaultBleedMode { get; set; } = nameof(BleedMode.Mirror);
    public List<string> RecentFiles { get; set; } = new();
    public List<string> RecentProjects { get; set; } = new();
    public string ExportFolder { get; set; } = "";
    public string BatchFolder { get; set; } = "";
    public string HotFolderIn { get; set; } = "";
    public string HotFolderOut { get; set; } = "";

    public string ExportColor { get; set; } = nameof(OutputColor.Keep);
    public string ExportPdfStandard { get; set; } = nameof(PdfStandard.None);
    public bool ExportRegMarks { get; set; }
    public bool ExportColorBars { get; set; }
    public bool ExportPageInfo { get; set; }
    public bool ExportKeepVector { get; set; } = true;

    public bool PrepRgb { get; set; }
    public bool PrepSpot { get; set; }
    public bool PrepFonts { get; set; }
    public bool PrepRich { get; set; }
    public bool PrepOpBlack { get; set; }
    public bool PrepOpWhite { get; set; }
    public bool PrepTrap { get; set; }
    public int PrepInk { get; set; }

    public int CutShape { get; set; }
    public double CutInnerBleed { get; set; }
    public bool CutTrim { get; set; }
    public double CutOffset { get; set; } = 2;
    public double CutCorner { get; set; } = 3;
    public bool CutSmooth { get; set; } = true;
    public bool CutHoles { get; set; }
    public int CutDetail { get; set; } = 1;
    public string CutName { get; set; } = "CutContour";
    public bool CutExport { get; set; }
    public bool CutShow { get; set; }

    public double LfHem { get; set; } = 25;
    public string LfHemSides { get; set; } = "TBLR";
    public bool LfGrommets { get; set; }
    public double LfGrommetDia { get; set; } = 12;
    public double LfGrommetSpacing { get; set; } = 500;
    public double LfGrommetInset { get; set; } = 15;
    public string LfGrommetSides { get; set; } = "TBLR";
    public double LfPocketTop { get; set; }
    public double LfPocketBottom { get; set; }
    public int LfRoll { get; set; }
    public double LfMaxLength { get; set; }
    public double LfOverlap { get; set; } = 25;
    public bool LfShow { get; set; }

    public bool AutoUpdate { get; set; } = true;
    public string LastUpdateCheck { get; set; } = "";
    public string UpdateUrl { get; set; } = UpdateService.BaseUrl + "updates/version.txt";

    public string LicProv { get; set; } = "";
    public string LicRef { get; set; } = "";
    public string LicBiz { get; set; } = "";
    public string LicContact { get; set; } = "";
    public string LicEmail { get; set; } = "";
    public string LicPhone { get; set; } = "";

    /// <summary>Puts a path first in a recent list, once, keeping the ten newest.</summary>
    public void PushRecent(List<string> list, string path)
    {
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        if (list.Count > 10) list.RemoveRange(10, list.Count - 10);
    }
}
