/*
 * Plain data holder: two counts, two flags, a byte array and descriptive text.
 */
namespace ArtworkFixPro.Services;

internal sealed class WindowScan
{
    public int Count;
    public int Islands;
    public bool FromTransparency;
    public bool WhiteOnTransparent;
    public byte[] State = Array.Empty<byte>();
    public string How = "";
}
