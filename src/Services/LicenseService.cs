/*
 * Decides whether exports are allowed by combining a verified licence key with a trial clock. Keys
 * are bound to a machine id hashed from the Windows MachineGuid or a fallback. A key is either a
 * short code checked by ShortKey or a signed "AFP1-payload.signature" string checked against the
 * embedded ECDSA public key. LoadSaved fills the state that State, CanExport and BadgeText read:
 * it re-verifies any saved licence and then evaluates the trial from three stores. Activate writes
 * the saved licence and Deactivate deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ArtworkFixPro.Services
{
    /// 30-day free trial, then a key that our offline keygen tool issues.
    /// No phoning home.
    public static class LicenseService
    {
        public const int    TrialDays = 30;
        private const string Prefix = "AFP1";
        private const string Product = "artworkfix";
        public const string BuyUrlBase = "https://artworkfix.example/";
        public const string AdminEmail = "admin@artworkfix.example";

        /// ECDSA P-256 public key, base64 SubjectPublicKeyInfo. A key is
        /// a payload JSON in base64url, then '.', then a base64url ECDSA signature.
        private const string PublicKeyB64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEg+Tj9pKrOs4U9UYmAY1WZotdQXKAdGpZZFLn0HR1bqVHEgGtqKIgQ+pbFDYzg2OBv1DXlIPCTBI1rA+UGWb5WA==";

        private static string? _machineId;

        public static string BuyUrl =>
            $"{BuyUrlBase}?mid={MachineId}#pricing";

        // Based on the Windows MachineGuid. SHA256 rather than String.GetHashCode:
        // that one is randomised per process, so it could never match across runs.
        public static string MachineId => _machineId ??= ComputeMachineId(RawMachineGuid());

        /// <summary>
        /// The GUID is lowercased first, so a raw value in any case gives the same id. The
        /// upper-case SHA-256 hex is cut to 20 characters and grouped 5-5-5-5 as
        /// XXXXX-XXXXX-XXXXX-XXXXX.
        /// </summary>
        public static string ComputeMachineId(string rawGuid)
        {
            var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("artworkfix-v1|" + rawGuid.ToLowerInvariant()))).Substring(0, 20);
            return $"{hex[..5]}-{hex.Substring(5, 5)}-{hex.Substring(10, 5)}-{hex.Substring(15, 5)}";
        }

        private static string RawMachineGuid()
        {
            try
            {
                // Opening the 64-bit view explicitly means a 32-bit process reads the same
                // MachineGuid as a 64-bit one instead of a redirected key.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (k?.GetValue("MachineGuid") is string g && g.Length > 8) return g;
            }
            catch { }
            // Fallback: a persistent random id stored in the user's AppData.
            try
            {
                var idPath = Path.Combine(SettingsService.AppDataDir, "machine.id");
                // Once written, the file's trimmed content is reused on later runs, which keeps
                // the id stable; if any file step throws, the machine name is used.
                if (File.Exists(idPath)) return File.ReadAllText(idPath).Trim();
                var g = Guid.NewGuid().ToString();
                Directory.CreateDirectory(SettingsService.AppDataDir);
                File.WriteAllText(idPath, g);
                return g;
            }
            catch { return Environment.MachineName; }
        }

        // ── State ──

        public static Models.LicenseInfo? Current { get; private set; }
        public static bool IsLicensed => Current != null;

        /// <summary>
        /// Until this runs, State reports the default trial. A saved licence counts only if its key
        /// still verifies against this machine's id, so a license.json copied from another computer
        /// is ignored. LicensedTo comes from the verified payload rather than the file. The trial
        /// is evaluated whether or not a licence loaded.
        /// </summary>
        public static void LoadSaved()
        {
            try
            {
                if (File.Exists(LicensePath))
                {
                    var info = System.Text.Json.JsonSerializer.Deserialize<Models.LicenseInfo>(File.ReadAllText(LicensePath));
                    if (info != null && Verify(info.Key, MachineId, out var p) == KeyResult.Ok)
                    { info.LicensedTo = p!.N; Current = info; }
                }
            }
            catch { Current = null; } // an invalid saved licence just reverts to trial/expired
            EvaluateTrialFromStores();
        }

        /// <summary>
        /// The key is saved in its whitespace-stripped form, and nothing changes unless the result
        /// is Ok.
        /// </summary>
        public static KeyResult Activate(string key)
        {
            key = Normalize(key);
            var r = Verify(key, MachineId, out var p);
            if (r != KeyResult.Ok) return r;
            Current = new Models.LicenseInfo { Key = key, LicensedTo = p!.N, ActivatedAt = DateTime.Now };
            Directory.CreateDirectory(SettingsService.AppDataDir);
            File.WriteAllText(LicensePath, System.Text.Json.JsonSerializer.Serialize(Current,
                new JsonSerializerOptions { WriteIndented = true }));
            return KeyResult.Ok;
        }

        /// <summary>
        /// Only the licence is removed, so State falls straight back to the trial figures from the
        /// last evaluation.
        /// </summary>
        public static void Deactivate()
        {
            Current = null;
            try { if (File.Exists(LicensePath)) File.Delete(LicensePath); } catch { }
        }

        public static bool ValidateKey(string key) => Verify(key, MachineId, out _) == KeyResult.Ok;

        // ── The check ──

        public static KeyResult Verify(string key, string machineId, out KeyPayload? payload)
            => Verify(key, machineId, Convert.FromBase64String(PublicKeyB64), DateTime.UtcNow, out payload);

        /// <summary>
        /// The public key and time arrive as arguments, and the overload above supplies the
        /// embedded key and UTC now. For short keys N is left empty, so BadgeText then shows plain
        /// "Licensed".
        /// </summary>
        public static KeyResult Verify(string key, string machineId, byte[] publicKeySpki, DateTime utcNow, out KeyPayload? payload)
        {
            payload = null;
            key = Normalize(key);
            // Short code (ABCDE-FGHIJ-KLMNO) - no website needed.
            if (ShortKey.LooksShort(key))
            {
                var sr = ShortKey.Verify(key, machineId, ProductSecret.Get(), utcNow, out var sName);
                if (sr == KeyResult.Ok) payload = new KeyPayload { V = "s", P = Product, M = machineId, N = "", I = "", X = sName.Length == 0 ? null : sName };
                return sr;
            }
            if (!key.StartsWith(Prefix + "-", StringComparison.Ordinal)) return KeyResult.Malformed;
            // Everything after "AFP1-" must split on '.' into exactly two non-empty parts: the
            // payload, then the signature.
            var parts = key[(Prefix.Length + 1)..].Split('.');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
                return KeyResult.Malformed;
            try
            {
                var sig = FromB64Url(parts[1]);
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
                // The signature covers the UTF-8 bytes of the base64url payload text itself, not
                // the decoded JSON. It must be in the fixed-field r‖s form rather than DER.
                if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(parts[0]), sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return KeyResult.BadSignature;

                // The JSON is parsed only after the signature passes. Missing fields become "" and
                // a missing X becomes null. "v" is read with ToString, so either a number or a
                // string works.
                using var doc = JsonDocument.Parse(FromB64Url(parts[0]));
                var root = doc.RootElement;
                var p = new KeyPayload
                {
                    V = root.TryGetProperty("v", out var v) ? v.ToString() : "",
                    P = root.TryGetProperty("p", out var pp) ? pp.GetString() ?? "" : "",
                    M = root.TryGetProperty("m", out var mm) ? mm.GetString() ?? "" : "",
                    N = root.TryGetProperty("n", out var n) ? n.GetString() ?? "" : "",
                    I = root.TryGetProperty("i", out var i) ? i.GetString() ?? "" : "",
                    X = root.TryGetProperty("x", out var x) ? x.GetString() : null,
                };
                if (p.P != Product) return KeyResult.Malformed;
                // The comparison ignores case because ComputeMachineId produces upper-case hex, so
                // a lower-case id in the payload still matches.
                if (!string.Equals(p.M, machineId, StringComparison.OrdinalIgnoreCase))
                    return KeyResult.WrongMachine;
                // Only dates are compared, so a key whose X is day D still works through D and
                // fails from D+1. An X that does not parse is treated as no expiry.
                if (p.X != null && DateTime.TryParse(p.X, out var exp) && utcNow.Date > exp.Date)
                    return KeyResult.Expired;
                payload = p;
                return KeyResult.Ok;
            }
            catch { return KeyResult.Malformed; }
        }

        /// <summary>
        /// P must equal the product tag and M the machine id, X is read as an expiry date, and N
        /// becomes LicensedTo.
        /// </summary>
        public sealed class KeyPayload
        {
            public string V { get; set; } = "";
            public string P { get; set; } = "";
            public string M { get; set; } = "";
            public string N { get; set; } = "";
            public string I { get; set; } = "";
            public string? X { get; set; }
        }

        /// <summary>
        /// Whitespace is removed everywhere, including inside the key, so a key pasted across lines
        /// still verifies.
        /// </summary>
        static string Normalize(string key) => new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());

        static byte[] FromB64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: 86 characters get two '=' to reach 88, while 88 gets
            // none because (4 - 0) % 4 is 0.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Convert.FromBase64String(s);
        }

        // ── Trial logic ──

        /// Trial days remaining, with a clock-rollback guard: if the clock now reads
        /// earlier than the last time we ran, treat the trial as over.
        public static (LicenseState State, int DaysLeft) EvaluateTrial(DateTime startUtc, DateTime lastSeenUtc, DateTime nowUtc)
        {
            // Both checks allow 24 hours of slack for small clock or time-zone shifts; beyond that
            // the trial ends at once.
            if (nowUtc < lastSeenUtc.AddHours(-24)) return (LicenseState.Expired, 0); // clock wound back
            var elapsed = nowUtc - startUtc;
            if (elapsed < TimeSpan.FromHours(-24)) return (LicenseState.Expired, 0);   // clock ahead of start
            // Negative elapsed time within the slack counts as 0 days. After 29.5 days the floor
            // is 29, leaving 1 day; at exactly 30 days 0 are left, which is Expired.
            var left = TrialDays - (int)Math.Floor(Math.Max(0, elapsed.TotalDays));
            return left > 0 ? (LicenseState.Trial, left) : (LicenseState.Expired, 0);
        }

        // Three stores; the trial start/last-seen is the EARLIEST / LATEST across all of them.

        private static string FilePath1 => Path.Combine(SettingsService.AppDataDir, "trial.json");
        /// <summary>
        /// This store is machine-wide under common application data; the first is per-user app data
        /// and the third is the current user's registry.
        /// </summary>
        private static string FilePath2 =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "4C Digital", "ArtworkFixPro", "trial.json");
        private const string RegPath = @"Software\4C Digital\ArtworkFixPro";

        private sealed class TrialStamp { public string Start { get; set; } = ""; public string LastSeen { get; set; } = ""; }

        /// <summary>
        /// Takes the earliest start and latest last-seen from every readable store, evaluates them,
        /// then writes the merged stamp back to all three, so deleting one or two stores does not
        /// restart the trial. With no readable store both dates are now, which gives a full trial.
        /// Each read or write failure is skipped on its own.
        /// </summary>
        private static void EvaluateTrialFromStores()
        {
            var now = DateTime.UtcNow;
            var stamps = new System.Collections.Generic.List<TrialStamp>();
            TryAdd(stamps, () => System.Text.Json.JsonSerializer.Deserialize<TrialStamp>(File.ReadAllText(FilePath1)));
            TryAdd(stamps, () => System.Text.Json.JsonSerializer.Deserialize<TrialStamp>(File.ReadAllText(FilePath2)));
            TryAdd(stamps, () => { using var k = Registry.CurrentUser.OpenSubKey(RegPath); return k == null ? null : new TrialStamp { Start = k.GetValue("t") as string ?? "", LastSeen = k.GetValue("s") as string ?? "" }; });

            DateTime start = now, last = now;
            var starts = stamps.Select(s => Parse(s.Start)).Where(d => d.HasValue).Select(d => d!.Value).ToList();
            var lasts  = stamps.Select(s => Parse(s.LastSeen)).Where(d => d.HasValue).Select(d => d!.Value).ToList();
            if (starts.Count > 0) start = starts.Min();
            if (lasts.Count > 0)  last  = lasts.Max();

            var (state, days) = EvaluateTrial(start, last, now);
            _trialState = state; _trialDaysLeft = days;

            // Last-seen never moves backward: after the clock is wound back, the larger stored
            // value is kept for the next rollback check.
            var stamp = new TrialStamp { Start = start.ToString("O"), LastSeen = (now > last ? now : last).ToString("O") };
            try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath1)!); File.WriteAllText(FilePath1, System.Text.Json.JsonSerializer.Serialize(stamp)); } catch { }
            try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath2)!); File.WriteAllText(FilePath2, System.Text.Json.JsonSerializer.Serialize(stamp)); } catch { }
            try { using var k = Registry.CurrentUser.CreateSubKey(RegPath); k?.SetValue("t", stamp.Start); k?.SetValue("s", stamp.LastSeen); } catch { }
        }

        private static void TryAdd(System.Collections.Generic.List<TrialStamp> list, Func<TrialStamp?> read) { try { var s = read(); if (s != null && !string.IsNullOrEmpty(s.Start)) list.Add(s); } catch { } }
        /// <summary>
        /// RoundtripKind keeps the UTC or offset marker written by the "O" format before converting
        /// to UTC; text that does not parse gives null and is filtered out.
        /// </summary>
        private static DateTime? Parse(string s) { return DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null; }

        private static LicenseState _trialState = LicenseState.Trial;
        private static int _trialDaysLeft = TrialDays;

        /// What the UI should say/do: "licensed" | "20 days left" | "expired"
        public static LicenseState State => IsLicensed ? LicenseState.Licensed : _trialState;
        public static int TrialDaysLeft => _trialDaysLeft;

        /// Export is allowed while licensed or while the trial runs.
        public static bool CanExport => State != LicenseState.Expired;

        // ── Storage ──

        private static string LicensePath =>
            Path.Combine(SettingsService.AppDataDir, "license.json");

        /// <summary>
        /// Current is non-null whenever State is Licensed, because IsLicensed selects that state;
        /// the plural "s" is dropped only when exactly one day is left.
        /// </summary>
        public static string BadgeText() => State switch
        {
            LicenseState.Licensed => string.IsNullOrWhiteSpace(Current!.LicensedTo) ? "Licensed" : $"Licensed to {Current.LicensedTo}",
            LicenseState.Trial    => $"TRIAL — {TrialDaysLeft} day{(TrialDaysLeft == 1 ? "" : "s")} left, exports are watermarked (Help → About to buy or activate)",
            _                     => "TRIAL ENDED — buy or activate a licence to export (Help → About)",
        };

        public static string ResultMessage(KeyResult r) => r switch
        {
            KeyResult.Ok            => "Licence activated. ✔",
            KeyResult.WrongMachine  => "This key was made for a different computer. Send us this computer's Machine ID and we will issue a new one.",
            KeyResult.Expired       => "This key has expired.",
            KeyResult.BadSignature  => "That key is not valid. Check it was copied completely.",
            _                       => "That doesn't look like an ArtworkFix Pro key. Keys start with AFP-.",
        };
    }
}
