/*
 * Runs the built-in self test and requires exit code 0, at least fifteen checks, every one PASS,
 * and a final passed line.
 */
using ArtworkFixPro.Services;

namespace ArtworkFixPro.Tests;

public class SelfTestTests
{
    [Fact]
    public void SelfTest_RunPassesEveryCheck()
    {
        int rc = SelfTest.Run();

        var lines = File.ReadAllLines(SelfTest.ResultPath);
        var checks = lines.Where(l => l.StartsWith("PASS") || l.StartsWith("FAIL")).ToList();
        Assert.True(rc == 0, string.Join("\n", lines));
        Assert.True(checks.Count >= 15);
        Assert.All(checks, l => Assert.StartsWith("PASS", l));
        Assert.StartsWith("SELF TEST PASSED", lines[^1]);
    }
}
