/*
 * Round-trips the app's saved state. A project zip is built by hand in the save format and loaded
 * back. Settings are saved and reloaded after reflection sets every writable property. The update
 * check runs against an in-memory HTTP handler. Manifests are signed with a key made here, so the
 * signature, hash, size and URL checks can each be made to fail on their own. Further checks cover
 * the missing-image error, damaged settings JSON, and the cap and order of the recent files list.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;

namespace ArtworkFixPro.Tests;

public class ProjectSettingsUpdateTests
{
    [Fact]
    public void Project_LoadsThePictureProductFixesAndPage_OfAZipInSavesFormat()
    {
        string dir = Temp.Dir();
        // A two-page 252 by 144 pt source; the project refers to page 1.
        string source = Pdfs.Make(Path.Combine(dir, "source.pdf"), "0 1 1 0 k 0 0 252 144 re f\n", pages: 2, w: 252, h: 144);
        // Written with no resolution at all, so the 300 dpi the test expects has to come from the
        // project's WorkingDpi.
        string working = Pictures.Write(Path.Combine(dir, "working.png"), 1125, 675, 0, Pictures.Blend);
        var card = PresetService.BuiltIn().First(p => p.Id == "business-card");
        card.Notes = "saved notes";
        var meta = new ProjectMeta
        {
            AppVersion = "2.6.0", SavedAt = DateTime.Now, SourcePath = source, FormatLabel = "PDF", FileSizeBytes = 1234,
            Preset = card, AppliedFixes = { "Smart Fix → Business Card", "Rotated 90°" }, WorkingDpi = 300, PageIndex = 1, PageCount = 2,
            Vector = VectorLayer.ForRender(source, 1, 252, 144, 0, 0, 1050, 600, 300).ToState(),
        };
        string project = Path.Combine(dir, "job" + ProjectService.Extension);
        using (var zip = ZipFile.Open(project, ZipArchiveMode.Create))
        {
            // The entries are named project.json and working.png, the names Load reads.
            using (var w = new StreamWriter(zip.CreateEntry("project.json").Open()))
                w.Write(JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
            using var img = zip.CreateEntry("working.png").Open();
            img.Write(File.ReadAllBytes(working));
        }

        // MainWindow.OpenProjectPath: load, then refresh the product.
        var (doc, preset) = ProjectService.Load(project);
        using var _ = doc;
        // After Refresh the preset carries the built-in's current notes, so the saved notes are
        // gone.
        preset = PresetService.Refresh(preset);

        Assert.Equal((1125u, 675u, 300d), (doc.PixelWidth, doc.PixelHeight, Math.Round(doc.Dpi)));
        Assert.Equal("business-card", preset.Id);
        Assert.Equal("", preset.Notes);                       // built-in products come back as they are now
        Assert.Equal(meta.AppliedFixes, doc.AppliedFixes);
        Assert.Equal((1, 2), (doc.PageIndex, doc.PageCount));
        Assert.Equal(source, doc.Vector!.PdfPath);
        // Original is the source page rendered again at 1050 by 600, not the working picture.
        Assert.Equal((1050u, 600u), (doc.Original.Width, doc.Original.Height));     // the source page re-rendered
        File.Delete(project);
        // A second zip that holds only project.json must fail with this exact message.
        using (var zip = ZipFile.Open(project, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("project.json").Open()))
            w.Write(JsonSerializer.Serialize(meta));
        Assert.Equal("Project image data is missing.", Assert.Throws<InvalidDataException>(() => ProjectService.Load(project)).Message);
    }

    [Fact]
    public void Settings_SaveThenLoadKeepsEverySetting_ADamagedFileGivesDefaults_AndRecentListsStayShort()
    {
        var s = new AppSettings();
        int n = 0;
        // Gives every writable property a distinct non-default value by its type: strings, ints
        // and doubles carry the running count, bools flip, and any other type gets a one-item
        // list.
        foreach (var p in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
        {
            n++;
            object v = p.PropertyType == typeof(string) ? "value " + n : p.PropertyType == typeof(bool) ? !(bool)p.GetValue(s)!
                : p.PropertyType == typeof(int) ? n : p.PropertyType == typeof(double) ? n + 0.5 : new List<string> { "file " + n };
            p.SetValue(s, v);
        }

        SettingsService.Save(s);
        var back = SettingsService.Load();
        string path = Path.Combine(SettingsService.AppDataDir, "settings.json");
        // Truncated JSON: Load must fall back to a fresh AppSettings instead of throwing.
        File.WriteAllText(path, "{ \"Theme\": \"Dark\", ");
        var damaged = SettingsService.Load();
        File.Delete(path);

        // Comparing the serialised JSON checks every property at once.
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(back));
        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(damaged));
        Assert.True(damaged.ThemeVersion < 2);
        Assert.StartsWith(UpdateService.BaseUrl, damaged.UpdateUrl);
        var recent = new AppSettings();
        // Twelve pushes, then f5 again: the list is capped at 10 with the newest first, and f5
        // moves to the front without a duplicate, giving f5, f11, f10, f9 and on to f2.
        for (int i = 0; i < 12; i++) recent.PushRecent(recent.RecentFiles, "f" + i);
        recent.PushRecent(recent.RecentFiles, "f5");
        Assert.Equal(10, recent.RecentFiles.Count);
        Assert.Equal(new[] { "f5", "f11", "f10", "f9" }, recent.RecentFiles.Take(4));
        Assert.Single(recent.RecentFiles, "f5");
    }

    /// <summary>Serves files by their last path segment and counts the requests.</summary>
    sealed class Server(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Only the last path segment is used for the lookup, so any base URL works; names it does
        /// not know get a 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath.Split('/').Last(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task Updates_FindASignedNewerVersion_RefuseUnsignedOrTampered_AndDeleteABadDownload()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        byte[] installer = Encoding.ASCII.GetBytes("installer bytes");
        // The size and the bytes to hash are separate arguments, so either one can be made wrong.
        string Manifest(long size, byte[] hashOf) => "{\"product\":\"artworkfix\",\"version\":\"3.0.0\",\"released\":\"2026-12-01\",\"notes\":[\"Faster export\"],"
            + $"\"file\":\"MIMEZA-ArtworkFix-Pro-Setup-3.0.0.exe\",\"size\":{size},\"sha256\":\"{Convert.ToHexString(SHA256.HashData(hashOf))}\"}}";
        // Signed in DER form and sent as base64 text, unlike the licence keys, which use the fixed
        // r and s form.
        byte[] Sig(byte[] m) => Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(m, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        // Serves the manifest, its .sig file and the installer under the file name the manifest
        // gives.
        Server Serve(byte[] manifest, byte[] sig) => new(new() { ["latest.json"] = manifest, ["latest.json.sig"] = sig, ["MIMEZA-ArtworkFix-Pro-Setup-3.0.0.exe"] = installer });
        string dest = Temp.Dir();

        byte[] good = Encoding.UTF8.GetBytes(Manifest(installer.Length, installer));
        // The running version is 2.6.0 and the manifest says 3.0.0, so an update is available.
        var info = await UpdateService.CheckAsync(UpdateService.BaseUrl, "2.6.0", pub, Serve(good, Sig(good)));
        string file = await UpdateService.DownloadAsync(UpdateService.BaseUrl, info, dest, null, Serve(good, Sig(good)));

        Assert.True(info.Available);
        Assert.Equal(("3.0.0", "2.6.0", "Faster export"), (info.Latest, info.Current, info.Notes.Single()));
        Assert.Equal(installer, File.ReadAllBytes(file));
        // When the running version equals the latest, no update is available.
        Assert.False((await UpdateService.CheckAsync(UpdateService.BaseUrl, "3.0.0", pub, Serve(good, Sig(good)))).Available);

        // Changing the version text after signing must break verification.
        byte[] tampered = Encoding.UTF8.GetBytes(Manifest(installer.Length, installer).Replace("3.0.0", "3.0.1"));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.CheckAsync(UpdateService.BaseUrl, "2.6.0", pub, Serve(tampered, Sig(good))));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.CheckAsync(UpdateService.BaseUrl, "2.6.0", pub, Serve(good, Encoding.ASCII.GetBytes("not signed"))));
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CheckAsync("http://updates.example/", "2.6.0", pub, Serve(good, Sig(good))));

        // One manifest claims 5 more bytes than the installer and one hashes other bytes;
        // ParseManifest does not check the signature, so both parse, but each download must throw
        // and leave dest empty.
        foreach (var wrong in new[] { Manifest(installer.Length + 5, installer), Manifest(installer.Length, Encoding.ASCII.GetBytes("other bytes")) })
        {
            var bad = UpdateService.ParseManifest(Encoding.UTF8.GetBytes(wrong), "2.6.0");
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(UpdateService.BaseUrl, bad, dest, null, Serve(good, Sig(good))));
            Assert.Empty(Directory.GetFiles(dest));
        }

        // Versions compare part by part as numbers, so 2.10.0 is newer than 2.9.1; an equal
        // version or a non-numeric one is not newer.
        Assert.True(UpdateCheck.IsNewer("2.10.0", "2.9.1"));
        Assert.False(UpdateCheck.IsNewer("2.6.0", "2.6.0"));
        Assert.False(UpdateCheck.IsNewer("newest", "2.6.0"));
    }
}
