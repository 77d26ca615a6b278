/*
 * Enlarges images by handing them to an external upscaling executable kept in an ai folder beside
 * the program, then fitting the result to the exact requested size. UpscaleAsync checks the size
 * limit and calls ProbeAsync, which does a trial run on a tiny image and caches whether the engine
 * works. Both go through RunAsync, which launches the process, collects its output and turns
 * percentage lines into progress. Each run works in its own temporary folder under
 * SettingsService.TempDir, which is deleted afterwards, and transparency is split off before the
 * run and put back after resizing.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using ImageMagick;

namespace ArtworkFixPro.Services;

public static class AiUpscaler
{
    /// <summary>
    /// Upper bound in pixels on either side of the output; UpscaleAsync refuses any target wider or
    /// taller than this.
    /// </summary>
    public const uint MaxSide = 16000;

    public static string Dir => Path.Combine(AppContext.BaseDirectory, "ai");
    public static string Exe => Path.Combine(Dir, "realesrgan-ncnn-vulkan.exe");

    /// <summary>
    /// Both the executable and the models folder must exist, because RunAsync always passes the
    /// models folder with -m.
    /// </summary>
    public static bool Installed => File.Exists(Exe) && Directory.Exists(Path.Combine(Dir, "models"));

    /// <summary>
    /// Photo and Illustration map to fixed 4x models; any other value, including Fast, picks a
    /// model named for the scale clamped to 2..4, so scale 3 gives the x3 variant.
    /// </summary>
    public static string ModelName(AiModel m, int scale) => m switch
    {
        AiModel.Photo         => "realesrgan-x4plus",
        AiModel.Illustration  => "realesrgan-x4plus-anime",
        _                     => $"realesr-animevideov3-x{Math.Clamp(scale, 2, 4)}",
    };

    /// <summary>
    /// Only Fast runs at a scale near the request: wanted 2.5 gives ceil(2.499) = 3, wanted 2.0
    /// gives ceil(1.999) = 2, and anything below 2 still uses 2. Other models always run at 4 and
    /// rely on the later resample.
    /// </summary>
    public static int NativeScale(AiModel m, double wanted) =>
        m == AiModel.Fast ? Math.Clamp((int)Math.Ceiling(wanted - 0.001), 2, 4) : 4;

    /// <summary>
    /// Probe result shared by all callers; it stays null until a probe finishes without timing out.
    /// </summary>
    private static (bool ok, string message)? _probe;

    public static async Task<(bool ok, string message)> ProbeAsync(CancellationToken ct = default)
    {
        if (_probe is { } cached) return cached;
        if (!Installed) return (false, "The AI engine is not installed with this copy of the program.");
        string dir = Path.Combine(SettingsService.TempDir, "ai-probe-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            // A 16x16 solid image is enough to show whether the engine can start and write output
            // on this machine.
            using (var img = new MagickImage(MagickColors.SteelBlue, 16, 16))
            {
                img.Format = MagickFormat.Png8;
                img.Write(Path.Combine(dir, "in.png"));
            }
            var (code, output) = await RunAsync(new[] { "-i", Path.Combine(dir, "in.png"), "-o", Path.Combine(dir, "out.png"),
                "-n", "realesr-animevideov3-x2", "-s", "2", "-f", "png" }, null, ct, timeoutSeconds: 90).ConfigureAwait(false);
            // Success is judged by the output file appearing, not by the exit code.
            bool ok = File.Exists(Path.Combine(dir, "out.png"));
            // Any nonzero exit code, including the -2 timeout marker, or any mention of vulkan or
            // invalid gpu gives the graphics message; only a zero exit with no output file gives
            // the generic one.
            string msg = ok ? "" : output.Contains("invalid gpu", StringComparison.OrdinalIgnoreCase) ||
                                   output.Contains("vulkan", StringComparison.OrdinalIgnoreCase) || code != 0
                ? "No graphics card that supports Vulkan was found, so AI upscaling cannot run on this computer. Updating the graphics driver can help."
                : "The AI engine did not start.";
            // A timeout says nothing about the machine, so it is not worth caching.
            if (ok || code != -2) _probe = (ok, msg);
            return (ok, msg);
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// Runs the engine with the given arguments plus the models folder and returns its exit code
    /// with about the first 4000 characters of combined output. A timeout returns code -2 with
    /// timed out appended, cancellation through ct is rethrown after the process is killed, and
    /// timeoutSeconds of 0 or less means no limit.
    /// </summary>
    private static async Task<(int code, string output)> RunAsync(IEnumerable<string> args, IProgress<double>? progress,
        CancellationToken ct, int timeoutSeconds)
    {
        var psi = new ProcessStartInfo(Exe)
        {
            WorkingDirectory = Dir, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
        };
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("-m");
        psi.ArgumentList.Add(Path.Combine(Dir, "models"));

        var text = new StringBuilder();
        // Called from both the output and the error reader threads, hence the lock around the
        // shared builder.
        void Feed(string? l)
        {
            if (string.IsNullOrWhiteSpace(l)) return;
            lock (text) if (text.Length < 4000) text.AppendLine(l);
            // A line such as 42.5% is parsed with the invariant culture and reported as 0.425,
            // clamped to 0..1; other lines are only logged.
            if (l.TrimEnd().EndsWith('%') && double.TryParse(l.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double pct))
                progress?.Report(Math.Clamp(pct / 100.0, 0, 1));
        }

        using var proc = new Process { StartInfo = psi };
        proc.OutputDataReceived += (_, e) => Feed(e.Data);
        proc.ErrorDataReceived += (_, e) => Feed(e.Data);
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // Linked so that either the caller's cancellation or the timeout ends the wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeoutSeconds > 0) timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            await proc.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            // Let the reader drain before reading.
            await Task.Run(() => proc.WaitForExit(2000)).ConfigureAwait(false);
            return (proc.ExitCode, text.ToString());
        }
        catch (OperationCanceledException)
        {
            // Kill(true) also ends child processes; any failure while killing is ignored.
            try { proc.Kill(true); } catch { }
            // Separates the caller's cancellation, which propagates, from the internal timeout,
            // which becomes an ordinary result.
            if (ct.IsCancellationRequested) throw;
            return (-2, text + "timed out");
        }
    }

    /// <summary>
    /// Produces the upscaled image described by <paramref name="wanted"/>. The model only ever works at a
    /// whole multiple; the result is measured and resampled to the requested size exactly.
    /// </summary>
    public static async Task<MagickImage> UpscaleAsync(MagickImage src, double wanted, AiModel model,
        IProgress<double>? progress, CancellationToken ct)
    {
        if (!Installed) throw new InvalidOperationException("The AI engine is not installed.");
        // The target is rounded from the requested factor: a 1000x750 image at 2.5 gives
        // 2500x1875.
        uint outW = (uint)Math.Round(src.Width * wanted), outH = (uint)Math.Round(src.Height * wanted);
        if (outW > MaxSide || outH > MaxSide)
            throw new InvalidOperationException($"The result would be {outW} × {outH} pixels, larger than the {MaxSide} pixels this tool allows. Choose a smaller target.");

        // The probe runs before any file work, so an unusable engine fails at once with its
        // explanatory message.
        var (ok, why) = await ProbeAsync(ct).ConfigureAwait(false);
        if (!ok) throw new InvalidOperationException(why);

        int nativeScale = NativeScale(model, wanted);
        string dir = Path.Combine(SettingsService.TempDir, "ai-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        string inPng = Path.Combine(dir, "in.png"), outPng = Path.Combine(dir, "out.png");
        // The alpha channel cannot be upscaled by the model. It is carried through separately on a
        // white ground and put back afterwards, so transparent edges stay crisp instead of fringing.
        MagickImage? alpha = null;
        try
        {
            if (src.HasAlpha)
            {
                var planes = src.Separate(Channels.Alpha);
                // The alpha plane is cloned before flattening, because flattening removes it from
                // the copy; the separated planes are then released.
                alpha = (MagickImage)planes.First().Clone();
                foreach (var plane in planes) plane.Dispose();
            }
            using (var flat = (MagickImage)src.Clone())
            {
                if (alpha != null)
                {
                    flat.BackgroundColor = MagickColors.White;
                    flat.Alpha(AlphaOption.Remove);
                    flat.Alpha(AlphaOption.Off);
                }
                // The engine input is always written as 8-bit sRGB PNG, converted through
                // ColorService when the source is in another color space.
                if (flat.ColorSpace != ColorSpace.sRGB) ColorService.ToSrgb(flat);
                flat.Depth = 8;
                flat.Format = MagickFormat.Png8;
                flat.Write(inPng);
            }

            var (code, output) = await RunAsync(new[]
            {
                "-i", inPng, "-o", outPng, "-n", ModelName(model, nativeScale), "-s", nativeScale.ToString(), "-f", "png",
            }, progress, ct, timeoutSeconds: 0).ConfigureAwait(false);

            // Only the last line of the engine output is shown, which keeps the message short.
            if (code != 0 || !File.Exists(outPng))
                throw new InvalidOperationException("The AI engine stopped before finishing" +
                    (output.Length > 0 ? ": " + output.Trim().Split('\n').Last().Trim() : "."));

            var result = new MagickImage(outPng);
            result.Density = src.Density;
            // The engine returns nativeScale times the source, so it is resampled whenever that
            // differs from the target: with Photo and wanted 2.5, a 1000x750 source comes back
            // 4000x3000 and is reduced to 2500x1875.
            if (result.Width != outW || result.Height != outH)
            {
                result.FilterType = FilterType.Lanczos;
                result.Resize(new MagickGeometry(outW, outH) { IgnoreAspectRatio = true });
            }
            // The alpha plane goes straight from source size to target size with Lanczos and is
            // copied in as the result's alpha channel.
            if (alpha != null)
            {
                alpha.FilterType = FilterType.Lanczos;
                alpha.Resize(new MagickGeometry(outW, outH) { IgnoreAspectRatio = true });
                result.Alpha(AlphaOption.Off);
                result.Composite(alpha, CompositeOperator.CopyAlpha);
            }
            progress?.Report(1.0);
            return result;
        }
        finally
        {
            // The temporary folder is removed even when the engine fails; deletion errors are
            // ignored.
            alpha?.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
