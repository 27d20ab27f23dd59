/*
 * Checks the device database service's queries against the data files shipped with the app: word
 * search, IMEI lookup, specs, and brand and model suggestions.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PelraLio.Services;

namespace PelraLio.Tests;

// In the per-user collection: the device-database update (SettingsTests) writes the per-user copy these read.
[Collection(PerUserFilesCollection.Name)]
public class DeviceDatabaseTests
{
    private readonly DeviceDatabaseService _db = new(NullLogger<DeviceDatabaseService>.Instance);

    [Fact]
    public void SearchMatchesEveryWordInAnyOrder()
    {
        // Words match in any order and as parts of names, ignoring case. maxResults caps the
        // count, and a blank query returns nothing.
        var results = _db.SearchAll("a32 sam");
        var hit = Assert.Single(results);
        Assert.Equal(("Samsung", "Galaxy A32"), (hit.Brand, hit.Model));
        Assert.Equal(2, _db.SearchAll("iphone", maxResults: 2).Count);
        Assert.Empty(_db.SearchAll("  "));
    }

    [Fact]
    public void ImeiLookupUsesTheTacOfItsDigits()
    {
        // Dashes are dropped when the digits are taken; the two other values both return null.
        var info = _db.LookupByImei("35-455611-123456-7");
        Assert.Equal(("Samsung", "Galaxy A32"), (info!.Brand, info.Model));
        Assert.Null(_db.LookupByImei("3545561"));
        Assert.Null(_db.LookupByImei("999999991234567"));
    }

    [Fact]
    public void SpecsAndSuggestionsComeFromTheShippedFiles()
    {
        Assert.Equal("4 GB", _db.GetSpecs("apple", "iphone 12")!.Ram);
        // Brand and model match regardless of case, and the partial model name G54 still finds the
        // specs.
        Assert.Equal(2023, _db.GetSpecs("Motorola", "G54")!.Year);
        Assert.Contains("Xiaomi", _db.GetBrands("xia"));
        // Suggestions match inside names: g2 finds Moto G22.
        Assert.Contains("Moto G22", _db.GetModels("Motorola", "g2"));
    }
}
