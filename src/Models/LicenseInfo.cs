namespace ArtworkFixPro.Models;

/// <summary>The activated licence, as saved in license.json.</summary>
public sealed class LicenseInfo
{
    public string Key { get; set; } = "";
    public string LicensedTo { get; set; } = "";
    public DateTime ActivatedAt { get; set; }
}

/// <summary>What batch and hot-folder runs do to each file.</summary>
public enum BatchFix { SmartFix, FillAndCrop, CheckOnly }
