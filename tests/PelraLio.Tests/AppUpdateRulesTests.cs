using PelraLio.Services;

namespace PelraLio.Tests;

public class AppUpdateRulesTests
{
    [Theory]
    [InlineData("1.2.0", "1.3", true)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("2.0.0", "1.9.9", false)]
    [InlineData("1.0.0", "versão", false)]
    public void IsNewerComparesVersions(string current, string remote, bool expected) =>
        Assert.Equal(expected, AppUpdateService.IsNewer(current, remote));

    [Fact]
    public void ManifestVersionIsReadAndBlankIsNone()
    {
        Assert.Equal("1.4.2", AppUpdateService.ReadDesktopVersion("{\"desktopVersion\":\" 1.4.2 \"}"));
        Assert.Null(AppUpdateService.ReadDesktopVersion("{\"desktopVersion\":\"  \"}"));
        Assert.Null(AppUpdateService.ReadDesktopVersion("{}"));
    }

    [Fact]
    public void FormatVersionShowsRevisionOnlyWhenSet()
    {
        Assert.Equal("1.2.0", AppUpdateService.FormatVersion(new Version(1, 2)));
        Assert.Equal("1.2.3.4", AppUpdateService.FormatVersion(new Version(1, 2, 3, 4)));
    }
}
