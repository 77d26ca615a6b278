namespace ArtworkFixPro.Services;

/// <summary>
/// Finishing settings: hem margin, grommet reinforcements and pole/sign pockets.
/// All dimensions are millimetres.
/// </summary>
public sealed class FinishingOptions
{
    /// <summary>Hem margin along an edge, each side selectable.</summary>
    public double HemMm { get; set; } = 25d;
    /// <summary>
    /// Each side toggle decides whether the hem margin applies to that edge.
    /// </summary>
    public bool HemTop { get; set; } = true;
    public bool HemBottom { get; set; } = true;
    public bool HemLeft { get; set; } = true;
    public bool HemRight { get; set; } = true;

    /// <summary>Grommet reinforcement rings every <see cref="GrommetSpacingMm"/> along each edge.</summary>
    public double GrommetDiaMm { get; set; } = 12d;
    /// <summary>
    /// Spacing is the target distance between ring centres along an edge; inset sets how far rings
    /// sit in from the edge.
    /// </summary>
    public double GrommetSpacingMm { get; set; } = 500d;
    public double GrommetInsetMm { get; set; } = 15d;
    public bool GrommetTop { get; set; } = true;
    public bool GrommetBottom { get; set; } = true;
    public bool GrommetLeft { get; set; } = true;
    public bool GrommetRight { get; set; } = true;

    /// <summary>Pole/sign pockets (mm). 0 disables a pocket.</summary>
    public double PocketTopMm { get; set; }
    public double PocketBottomMm { get; set; }

    /// <summary>
    /// Any hem width above zero counts, even if every hem side is switched off.
    /// </summary>
    public bool Any => Grommets || HemMm > 0 || PocketTopMm > 0 || PocketBottomMm > 0;
    public bool Grommets { get; set; }
    /// <summary>
    /// A shallow copy is enough because every member is a value type.
    /// </summary>
    public FinishingOptions Clone() => (FinishingOptions)MemberwiseClone();
}
