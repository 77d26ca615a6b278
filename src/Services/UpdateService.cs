using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ArtworkFixPro.Services;

/// <summary>What the signed update information says.</summary>
public sealed record UpdateInfo(
    string Current, string Latest, bool Available,
    string Released, IReadOnlyList<string> Notes,
    string File, long Size, string Sha256);

/// <summary>
/// Updates.
///
///   updates/latest.json      { product, version, released?, notes?, file, size, sha256 }
///   updates/latest.json.sig  the signature over those bytes, base64, made with the key below
///
/// Nothing is downloaded until that signature has been checked. Downloads are accepted only
/// from an https address (or loopback), at exactly the size and with exactly the fingerprint
/// the signed file names, and nothing is kept unless that has been checked as well.
/// </summary>
public static class UpdateService
{
    /// <summary>Where the update information sits.</summary>
    public const string BaseUrl = "https://updates.example/";
    public const string PublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEowSfqwuO5QrqNvvw3w/N3bUThrvR3k6J8Tj4sMSq985n8ggal+pKmjfgDvxateoBY5ojN+X3QkGcLXTxms1Wsg==";
    public const string Product = "artworkfix";
    private const int MaxManifest = 65536, MaxSig = 4096;
    /// <summary>
    /// 600 MiB is the ceiling a signed size may claim; ParseManifest rejects anything larger.
    /// </summary>
    private const long MaxInstaller = 600L * 1024 * 1024;

    private static readonly Regex VerRe = new(@"^\d{1,3}\.\d{1,3}\.\d{1,3}$", RegexOptions.Compiled);
    /// <summary>
    /// Anchored at both ends and limited to digits and dots, so the name cannot hold a path
    /// separator when it is joined onto destDir.
    /// </summary>
    private static readonly Regex FileRe = new(@"^MIMEZA-ArtworkFix-Pro-Setup-\d{1,3}\.\d{1,3}\.\d{1,3}\.exe$", RegexOptions.Compiled);
    private static readonly Regex HashRe = new(@"^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    public static string Base
    {
        get
        {
            // A test override is honoured only for loopback, so a stray variable cannot redirect real users.
            string? t = Environment.GetEnvironmentVariable("AFX_TEST_ROOT");
            // Both variables must be set, and the URL must be plain http to loopback; anything
            // else falls back to BaseUrl.
            if (!string.IsNullOrEmpty(t))
            {
                string? u = Environment.GetEnvironmentVariable("AFX_UPDATE_URL");
                if (u is not null && Regex.IsMatch(u, @"^http://(127\.0\.0\.1|localhost)[:/]"))
                    return u;
            }
            return BaseUrl;
        }
    }
    public static string UpdatesDir => Path.Combine(SettingsService.AppDataDir, "Updates");

    /// <summary>Where the signed information may come from at all: https, or loopback only for the tests.</summary>
    private static bool AddressOk(string b)
        => b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
           || Regex.IsMatch(b, @"^http://(127\.0\.0\.1|localhost)[:/]", RegexOptions.IgnoreCase);

    /// <summary>True only when the bytes carry a valid signature for the given public key.</summary>
    public static bool VerifySignature(byte[] manifest, byte[] signature, string publicKeySpkiBase64)
    {
        try
        {
            using var e = ECDsa.Create();
            e.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            // Signatures are expected in DER form, not raw r|s. A signature in the other format
            // fails here instead of throwing.
            return e.VerifyData(manifest, signature, HashAlgorithmName.SHA256,
                                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }     // wrong key, wrong algorithm, damaged key
    }

    /// <summary>What the manifest says, with every field confirmed to be what was expected.</summary>
    public static UpdateInfo ParseManifest(byte[] manifest, string current)
    {
        JsonElement m;
        try { m = JsonDocument.Parse(manifest).RootElement; }
        catch { throw new InvalidDataException("The update information could not be read."); }

        // A field that is missing or not a string reads as "", so the checks below reject it
        // rather than throwing.
        string S(string n) => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                              ? v.GetString() ?? "" : "";
        // A size that is missing, fractional or out of range becomes 0, which the size check below
        // rejects.
        long size = m.TryGetProperty("size", out var z) && z.ValueKind == JsonValueKind.Number
                    && z.TryGetInt64(out long x) ? x : 0;
        string ver = S("version"), file = S("file"), sha = S("sha256");

        if (S("product") != Product || !VerRe.IsMatch(ver) || !FileRe.IsMatch(file)
            || !HashRe.IsMatch(sha) || size <= 0 || size > MaxInstaller)
            throw new InvalidDataException("The update information is not in the expected form.");
        // The file name must carry the version its own manifest states.
        if (file != $"MIMEZA-ArtworkFix-Pro-Setup-{ver}.exe")
            throw new InvalidDataException("The update file name does not match its version.");

        var notes = new List<string>();
        // Notes are capped at 40 entries of 300 characters each, so a large manifest cannot flood
        // the display; non-strings and empty strings are dropped.
        if (m.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Array)
            foreach (var v in n.EnumerateArray().Take(40))
            {
                string t = v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                if (t.Length > 300) t = t[..300];
                if (t.Length > 0) notes.Add(t);
            }

        return new UpdateInfo(current, ver, UpdateCheck.IsNewer(ver, current), S("released"),
                              notes, file, size, sha.ToLowerInvariant());
    }

    private static async Task<byte[]> GetBytes(HttpClient http, string url, int max)
    {
        using var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"The update server answered {(int)r.StatusCode}.");
        // The body is read in full before the size check, so this limit rejects large replies but
        // does not bound memory while reading.
        byte[] b = await r.Content.ReadAsByteArrayAsync();
        if (b.Length > max) throw new InvalidDataException("The update information was larger than expected.");
        return b;
    }

    private static HttpClient NewClient(HttpMessageHandler? h, int seconds)
    {
        // disposeHandler is false so a caller-supplied handler, such as a test stub, outlives this
        // client.
        var c = h is null ? new HttpClient() : new HttpClient(h, disposeHandler: false);
        c.Timeout = TimeSpan.FromSeconds(seconds);
        c.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        return c;
    }

    /// <summary>
    /// Ask for the latest version. Throws when the information cannot be fetched, is not
    /// signed with the given key, or is not in the expected form.
    /// </summary>
    public static async Task<UpdateInfo> CheckAsync(
        string baseUrl, string current,
        string publicKeySpkiBase64 = PublicKeySpki,
        HttpMessageHandler? handler = null)
    {
        if (!AddressOk(baseUrl))
            throw new InvalidOperationException("The update address must be a secure (https) address.");
        using var http = NewClient(handler, 12);
        // A fresh query string keeps caches from answering with an old copy.
        string stamp = "?cb=" + DateTime.UtcNow.Ticks;
        byte[] body   = await GetBytes(http, baseUrl + "updates/latest.json" + stamp, MaxManifest);
        byte[] sig;
        // A sig body that is not valid base64 is reported the same way as a bad signature.
        try { sig = Convert.FromBase64String(Encoding.UTF8.GetString(
                    await GetBytes(http, baseUrl + "updates/latest.json.sig" + stamp, MaxSig)).Trim()); }
        catch (FormatException) { throw new InvalidDataException(
            "The update information is not signed by MIMEZA Digital, so it was not used."); }
        // The signature is checked against the exact bytes received, before any parsing, so
        // nothing in an unsigned manifest is read.
        if (!VerifySignature(body, sig, publicKeySpkiBase64))
            throw new InvalidDataException(
                "The update information is not signed by MIMEZA Digital, so it was not used.");
        // The version check happens only inside a body whose signature has already passed.
        return ParseManifest(body, current);
    }

    /// <summary>
    /// Download the installer into <paramref name="destDir"/>, keep it under its own name only
    /// after its size and its fingerprint match the signed information, and return where it ended up.
    /// </summary>
    public static async Task<string> DownloadAsync(
        string baseUrl, UpdateInfo info, string destDir,
        Action<long, long>? progress = null,
        HttpMessageHandler? handler = null,
        CancellationToken ct = default)
    {
        if (!AddressOk(baseUrl))
            throw new InvalidOperationException("The update address must be a secure (https) address.");
        // The name is checked again because info may come from elsewhere than ParseManifest; it
        // decides the local path.
        if (!FileRe.IsMatch(info.File))
            throw new InvalidDataException("The update file name is not valid.");

        Directory.CreateDirectory(destDir);
        string dest = Path.Combine(destDir, info.File), part = dest + ".part";
        // Any old copy is removed first, so a failed download never leaves a stale installer under
        // the final name.
        try { File.Delete(dest); } catch { }

        using var http = NewClient(handler, 1800);
        using var r = await http.GetAsync(baseUrl + "downloads/" + info.File,
                                          HttpCompletionOption.ResponseHeadersRead, ct);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"The installer could not be downloaded ({(int)r.StatusCode}).");

        using var sha = SHA256.Create();
        long got = 0;
        try
        {
            using (var src = await r.Content.ReadAsStreamAsync(ct))
            using (var outp = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    got += n;
                    // Stops as soon as the server sends more than the signed size, instead of
                    // writing an unbounded file.
                    if (got > info.Size)
                        throw new InvalidDataException("The installer is larger than the signed size.");
                    sha.TransformBlock(buf, 0, n, null, 0);
                    await outp.WriteAsync(buf.AsMemory(0, n), ct);
                    progress?.Invoke(got, info.Size);
                }
            }
            // The hash is finished only after the stream is closed, so sha.Hash covers every byte
            // written.
            sha.TransformFinalBlock([], 0, 0);
        }
        catch { try { File.Delete(part); } catch { } throw; }
        // A short download is caught here, since the loop above only stops long ones.
        if (got != info.Size || !string.Equals(Convert.ToHexString(sha.Hash!), info.Sha256,
                                               StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(part); } catch { }
            throw new InvalidDataException("The downloaded installer does not match the signed update (size or fingerprint), so it was deleted and not used.");
        }
        // The file gets its real name only after both checks pass, so dest is always a verified
        // installer.
        File.Move(part, dest, overwrite: true);
        return dest;
    }

    /// <summary>
    /// Start the verified installer silently.
    /// </summary>
    public static void StartInstaller(string installerPath)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
               installerPath,
               "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1")
           { UseShellExecute = true });

    /// <summary>Remove installers left behind by upgrades — they can run to several hundred MB each.</summary>
    public static void CleanOldDownloads(string keepFile = "")
    {
        try
        {
            // Everything except keepFile is deleted, including leftover .part files. A missing
            // folder is ignored.
            foreach (string f in Directory.GetFiles(UpdatesDir))
                if (!string.Equals(Path.GetFileName(f), keepFile, StringComparison.OrdinalIgnoreCase))
                    File.Delete(f);
        }
        catch { }
    }
}
