/*
 * Checks the licence service through its static methods. Keys are built here in the program's
 * format: the prefix, a base64url JSON payload, a dot, then an ECDSA P-256 signature over that
 * encoded payload. Each bad key must fail both the quick check and activation, and must leave no
 * licence file behind. Verification takes a public key made by the test, so only the signer and
 * the machine id decide its result. Trial day counting, the shape and stability of the machine id,
 * and the buy-request price and mail link are checked as well.
 */
using System.Security.Cryptography;
using System.Text;
using ArtworkFixPro.Services;

namespace ArtworkFixPro.Tests;

public class LicensingTests
{
    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_' and the trailing '=' are trimmed,
    /// so the key holds no characters that need escaping.
    /// </summary>
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A key in the program's format, signed with a key pair the test makes.</summary>
    static string SignedKey(ECDsa key, string machine)
    {
        string p64 = B64Url(Encoding.UTF8.GetBytes("{\"v\":1,\"p\":\"artworkfix\",\"m\":\"" + machine + "\",\"n\":\"Test Shop\",\"i\":\"2026-01-01\"}"));
        // The signature covers the UTF-8 bytes of the encoded payload text, not the raw JSON, and
        // uses the fixed 64-byte r and s form that P-256 gives rather than DER.
        return "AFP1-" + p64 + "." + B64Url(key.SignData(Encoding.UTF8.GetBytes(p64), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Fact]
    public void Activate_RefusesBadKeys_AndSavesNothing()
    {
        // This fresh key pair is unknown to the program, so a well-formed key signed with it must
        // fail on the signature, not on its format.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string license = Path.Combine(SettingsService.AppDataDir, "license.json");
        var cases = new[]
        {
            ("AFP1-not-a-key", KeyResult.Malformed),
            (SignedKey(other, LicenseService.MachineId), KeyResult.BadSignature),
            ("", KeyResult.Malformed),
        };

        foreach (var (key, expected) in cases)
        {
            // Both entry points must refuse every case, and the message for each refusal must
            // differ from the success message.
            Assert.False(LicenseService.ValidateKey(key));           // --checkkey exits 1
            var r = LicenseService.Activate(key);                     // About > Activate
            Assert.Equal(expected, r);
            Assert.NotEqual(LicenseService.ResultMessage(KeyResult.Ok), LicenseService.ResultMessage(r));
        }
        Assert.Contains("not valid", LicenseService.ResultMessage(KeyResult.BadSignature));
        Assert.Contains("Keys start with", LicenseService.ResultMessage(KeyResult.Malformed));
        // The refusals must leave the process unlicensed and must write no licence file.
        Assert.False(LicenseService.IsLicensed);
        Assert.False(File.Exists(license));
    }

    [Fact]
    public void Verify_AcceptsOnlyTheSigningKeyForThisMachine()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] pub = key.ExportSubjectPublicKeyInfo();
        string good = SignedKey(key, "ABCDE-12345-ABCDE-12345");

        // The machine id is passed in lower case and still gives Ok, so the machine comparison
        // ignores case; the payload's n field comes back as N.
        Assert.Equal(KeyResult.Ok, LicenseService.Verify(good, "abcde-12345-abcde-12345", pub, DateTime.UtcNow, out var payload));
        Assert.Equal("Test Shop", payload!.N);
        // Changing only the first group of the id gives WrongMachine, so a valid signature alone
        // is not enough.
        Assert.Equal(KeyResult.WrongMachine, LicenseService.Verify(good, "FFFFF-12345-ABCDE-12345", pub, DateTime.UtcNow, out _));
        // Flips the second-to-last character between A and B, which changes the decoded signature
        // bytes and must give BadSignature.
        Assert.Equal(KeyResult.BadSignature, LicenseService.Verify(good[..^2] + (good[^2] == 'A' ? "B" : "A") + good[^1], "ABCDE-12345-ABCDE-12345", pub, DateTime.UtcNow, out _));
    }

    [Fact]
    public void EvaluateTrial_CountsThirtyDays_AndEndsWhenTheClockIsWoundBack()
    {
        var start = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

        // When the second and third arguments move together, day 0 leaves 30 days, day 29 leaves
        // 1, and day 30 expires with 0.
        Assert.Equal((LicenseState.Trial, 30), LicenseService.EvaluateTrial(start, start, start));
        Assert.Equal((LicenseState.Trial, 1), LicenseService.EvaluateTrial(start, start.AddDays(29), start.AddDays(29)));
        Assert.Equal((LicenseState.Expired, 0), LicenseService.EvaluateTrial(start, start.AddDays(30), start.AddDays(30)));
        // Here the third argument is two days before the second, the case the test name calls a
        // clock wound back, and the trial ends at once with 0 days.
        Assert.Equal((LicenseState.Expired, 0), LicenseService.EvaluateTrial(start, start.AddDays(10), start.AddDays(8)));
    }

    [Fact]
    public void MachineId_HasFourGroupsOfFiveHex_AndStaysTheSame()
    {
        // --machineid writes this; on this machine it comes from the machine.id fallback.
        string id = LicenseService.MachineId;

        // The id must be four groups of five upper-case hex digits, and reading it twice must give
        // the same value.
        Assert.Matches("^[0-9A-F]{5}-[0-9A-F]{5}-[0-9A-F]{5}-[0-9A-F]{5}$", id);
        Assert.Equal(id, LicenseService.MachineId);
        // Passing the trimmed contents of machine.id to ComputeMachineId reproduces the id.
        Assert.Equal(id, LicenseService.ComputeMachineId(File.ReadAllText(Path.Combine(SettingsService.AppDataDir, "machine.id")).Trim()));
    }

    [Fact]
    public void BuyRequest_PricesTheProvince_AndRefusesBadInput()
    {
        // In Ontario, the 99.00 base plus 13% HST gives 12.87 of tax and a total of 111.87,
        // returned as a (tax, total) pair.
        Assert.Equal((12.87m, 111.87m), LicenceRequest.Total("ON"));
        Assert.Equal("CA$111.87 (CA$99.00 + HST 13% = CA$12.87)", LicenceRequest.TotalText("ON"));
        // The spaces inside and around the reference are removed, so AB12 CD34 appears as AB12CD34
        // in the mail body.
        string? mail = LicenceRequest.BuildMailto("ON", " AB12 CD34 ", "Print Shop", "Ann", "ann@example.com", "555", "ABCDE-12345-ABCDE-12345");
        Assert.StartsWith("mailto:support@artworkfix.example?subject=", mail);
        Assert.Contains(Uri.EscapeDataString("e-Transfer reference: AB12CD34"), mail);
        Assert.Contains(Uri.EscapeDataString("Amount paid: CA$111.87"), mail);

        // An unknown province gives no price and an empty one asks for a choice; BuildMailto
        // returns null for the two-character reference and for an unknown province.
        Assert.Null(LicenceRequest.Total("XX"));
        Assert.Equal("choose your province", LicenceRequest.TotalText(""));
        Assert.Null(LicenceRequest.BuildMailto("ON", "12", "Print Shop", "Ann", "ann@example.com", "", "id"));
        Assert.Null(LicenceRequest.BuildMailto("XX", "AB12CD34", "Print Shop", "Ann", "ann@example.com", "", "id"));
    }
}
