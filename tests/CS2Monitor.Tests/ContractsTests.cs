using CS2Monitor.Contracts.Common;
using CS2Monitor.Contracts.Models;

namespace CS2Monitor.Tests;

public class ContractsTests
{
    [Theory]
    [InlineData("abcd-efgh-jkmn-pq23", "ABCD-EFGH-JKMN-PQ23")]
    [InlineData("  ABCD-EFGH-JKMN-PQ23 \t", "ABCD-EFGH-JKMN-PQ23")]
    public void LicenseKey_accepts_lower_case_and_surrounding_blanks(string raw, string expected)
    {
        Assert.True(LicenseKey.IsValidFormat(raw));
        Assert.Equal(expected, LicenseKey.Normalize(raw));
    }

    [Theory]
    [InlineData("ABCD-EFGH-JKMN-PQ2O")]
    [InlineData("ABCDE-FGH-JKMN-PQ23")]
    [InlineData("")]
    public void LicenseKey_rejects_bad_symbols_group_sizes_and_blanks(string? raw)
    {
        Assert.False(LicenseKey.IsValidFormat(raw));
        Assert.Null(LicenseKey.Normalize(raw));
    }

    [Fact]
    public void LicenseKey_Generate_gives_keys_that_Normalize_accepts()
    {
        // Generate must already give the normalized form, so Normalize returns the key unchanged.
        for (var i = 0; i < 50; i++)
        {
            var key = LicenseKey.Generate();
            Assert.Equal(key, LicenseKey.Normalize(key));
        }
    }

    [Fact]
    public void LicensePlans_DisplayName_is_exact_and_IsLifetime_ignores_case()
    {
        // DisplayName needs an exact match ("LIFETIME" gives "Custom"), while IsLifetime ignores
        // case.
        Assert.Equal("30 Days", LicensePlans.DisplayName(LicensePlans.Monthly30));
        Assert.Equal("Lifetime", LicensePlans.DisplayName("lifetime"));
        Assert.Equal("Custom", LicensePlans.DisplayName("LIFETIME"));
        Assert.Equal("Custom", LicensePlans.DisplayName(LicensePlans.Custom));
        Assert.True(LicensePlans.IsLifetime("LIFETIME"));
        Assert.True(LicensePlans.IsLifetime(LicensePlans.Lifetime));
        Assert.False(LicensePlans.IsLifetime(LicensePlans.Yearly365));
    }
}
