using System.Security.Cryptography;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class SecurityHelperTests
{
    [Fact]
    public void HostTrustAcceptsTheDomainAndItsSubdomainsOnly()
    {
        var hosts = new[] { "vendor.example" };
        Assert.True(SecurityHelper.IsHostTrusted("vendor.example", hosts));
        Assert.True(SecurityHelper.IsHostTrusted("CDN.Vendor.Example.", hosts));
        Assert.False(SecurityHelper.IsHostTrusted("evilvendor.example", hosts));
        Assert.False(SecurityHelper.IsHostTrusted("vendor.example.evil.test", hosts));
        Assert.False(SecurityHelper.IsHostTrusted(null, hosts));
    }

    [Fact]
    public void OfflineGraceLastsSevenDaysAndFailsClosed()
    {
        Assert.False(SecurityHelper.IsOfflineGraceExpired(DateTime.UtcNow.AddDays(-6.9).ToString("o")));
        Assert.True(SecurityHelper.IsOfflineGraceExpired(DateTime.UtcNow.AddDays(-7.1).ToString("o")));
        // No stamp, an unreadable one, or one far ahead of the clock never extends the grace.
        Assert.True(SecurityHelper.IsOfflineGraceExpired(null));
        Assert.True(SecurityHelper.IsOfflineGraceExpired("not a date"));
        Assert.True(SecurityHelper.IsOfflineGraceExpired(DateTime.UtcNow.AddDays(30).ToString("o")));
    }

    [Fact]
    public void JsonSizeLimitCountsUtf8Bytes()
    {
        SecurityHelper.ValidateJsonSize(new string('a', 16), maxBytes: 16);
        Assert.Throws<InvalidDataException>(() => SecurityHelper.ValidateJsonSize(new string('a', 17), 16));
        // Nine characters, but eighteen bytes of UTF-8.
        Assert.Throws<InvalidDataException>(() => SecurityHelper.ValidateJsonSize(new string('é', 9), 16));
    }

    [Fact]
    public void SanitizedErrorHidesTheUserFolderName()
    {
        var text = SecurityHelper.SanitizeError(
            new IOException("Could not find file 'C:\\Users\\Jane Doe\\AppData\\x.json'.\r\n"));
        Assert.Equal("Could not find file 'C:\\Users\\…\\AppData\\x.json'", text);
    }

    [Fact]
    public void FileHashMatchesOnlyTheFilesOwnSha256()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            File.WriteAllText(path, "installer bytes");
            var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            Assert.True(SecurityHelper.VerifyFileHash(path, sha.ToLowerInvariant()));
            Assert.False(SecurityHelper.VerifyFileHash(path, new string('0', 64)));
            Assert.False(SecurityHelper.VerifyFileHash(path, ""));
            Assert.False(SecurityHelper.VerifyFileHash(path + ".missing", sha));
        }
        finally { File.Delete(path); }
    }
}

public class WindowsSecurityTests
{
    [Fact]
    public void PathInsideComparesWholeFolderNamesAfterResolvingDots()
    {
        Assert.True(WindowsSecurity.IsPathInside(@"C:\a\b\game.exe", @"C:\A\"));
        Assert.True(WindowsSecurity.IsPathInside(@"C:\a", @"C:\a"));
        Assert.False(WindowsSecurity.IsPathInside(@"C:\ab\game.exe", @"C:\a"));
        Assert.False(WindowsSecurity.IsPathInside(@"C:\a\..\b\game.exe", @"C:\a"));
        Assert.True(WindowsSecurity.IsPathInside(@"C:\b\..\a\.\game.exe", @"C:\a"));
        Assert.False(WindowsSecurity.IsPathInside(@"C:\a\game.exe", ""));
    }
}
