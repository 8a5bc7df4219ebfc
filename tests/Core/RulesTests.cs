/*
 * The rules the jobs rest on: URL placeholders, month folders, dates in file names, the trial end
 * of an entitlement token, the byte-for-byte gate, a same-name photo on one day, and a cancelled
 * organize run (before it starts and while it copies).
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using PhotoCleaner.Core.Helpers;
using PhotoCleaner.Shared.Configuration;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using SkiaSharp;

namespace Selletix.Tests.Core;

/// <summary>
/// Several tests call helpers directly, without a host: the URL resolver, month folder naming and
/// migration, and file-name date parsing. The rest resolve services from a fresh CoreHost. Those
/// check three areas: entitlement tier from a stored token, feature-gate hits by verification
/// level, and same-name files on one day. Two cancellation paths are checked: a token cancelled
/// before the run starts, and Cancel called from a progress handler mid-run. In both, the
/// completion event must still report Canceled, and no history may be recorded.
/// </summary>
public class RulesTests
{
    [Fact]
    public void Url_placeholders_come_from_subdomains_and_strict_resolution_refuses_leftovers()
    {
        // One subdomain key in an in-memory configuration; the uppercase {API_DOMAIN} placeholder
        // must resolve from the lowercase api_domain key.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Subdomains:api_domain"] = "localhost:5088",
        }).Build();
        var resolver = new UrlResolver(config, NullLogger<UrlResolver>.Instance);

        Assert.Equal("http://localhost:5088/api", resolver.ResolveUrl("http://{API_DOMAIN}/api"));
        // No key exists for CDN_DOMAIN, so strict resolution throws instead of leaving the
        // placeholder in the URL.
        Assert.Throws<UrlResolutionException>(() => resolver.ResolveUrlStrict("http://{CDN_DOMAIN}/x"));
    }

    [Fact]
    public void Legacy_month_folders_are_recognised_and_merged_into_the_current_name()
    {
        // A plain temporary folder rather than a CoreHost, because only static helpers are used;
        // finally removes it even when an assertion fails.
        var year = Directory.CreateTempSubdirectory("selletix-year-").FullName;
        try
        {
            // One photo goes in a legacy "Mai" folder and one in the current-name folder for month
            // 5, so migration has to merge two folders.
            TestMedia.Jpeg(Path.Combine(year, "Mai", "14", "a.jpg"), SKColors.Red);
            TestMedia.Jpeg(Path.Combine(year, MonthFolderHelper.MonthFolderName(new DateTime(2021, 5, 1)), "15", "b.jpg"), SKColors.Blue);

            Assert.True(MonthFolderHelper.TryParseMonthNumber("05 - Mai", out var may) && may == 5);
            // A leading number alone is not enough; "05 Vacances" is refused.
            Assert.False(MonthFolderHelper.TryParseMonthNumber("05 Vacances", out _));
            Assert.NotEmpty(MonthFolderHelper.MigrateLegacyMonthFolder(year, 5));

            // After migration only one month folder is left, with the current name, and it holds
            // both photos.
            var month = Assert.Single(Directory.GetDirectories(year));
            Assert.Equal(MonthFolderHelper.MonthFolderName(new DateTime(2021, 5, 1)), Path.GetFileName(month));
            Assert.Equal(2, Directory.GetFiles(month, "*.jpg", SearchOption.AllDirectories).Length);
        }
        finally
        {
            Directory.Delete(year, true);
        }
    }

    [Fact]
    public void Dates_in_file_names_are_read_and_impossible_ones_refused()
    {
        Assert.Equal(new DateTime(2023, 5, 14, 10, 15, 0), FileNameDateParser.TryExtractDate("IMG_20230514_101500.jpg"));
        // The digits give month 13 and day 45, an impossible date, so the parser returns null
        // rather than throwing.
        Assert.Null(FileNameDateParser.TryExtractDate("IMG_20231345_101500.jpg"));
    }

    [Fact]
    public async Task A_token_whose_tier_ended_gives_the_free_tier()
    {
        using var host = new CoreHost();
        // Unsigned JWT carrying a tier claim and a tend claim in Unix seconds.
        string Token(DateTimeOffset end) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims:
        [
            new Claim("tier", "pro"),
            new Claim("tend", end.ToUnixTimeSeconds().ToString()),
        ]));
        var users = host.Get<IUserDataService>();
        var entitlement = host.Get<IEntitlementService>();

        // An end one day in the past yields Free despite the pro claim; RefreshAsync must run
        // after each save for Current to reflect it.
        await users.SaveUserDataAsync(new UserData { Token = Token(DateTimeOffset.UtcNow.AddDays(-1)) });
        await entitlement.RefreshAsync();
        Assert.Equal(ProductTier.Free, entitlement.Current.Tier);

        await users.SaveUserDataAsync(new UserData { Token = Token(DateTimeOffset.UtcNow.AddDays(1)) });
        await entitlement.RefreshAsync();
        Assert.Equal(ProductTier.Pro, entitlement.Current.Tier);
    }

    [Fact]
    public async Task Only_a_full_verification_run_goes_through_the_byte_for_byte_gate()
    {
        using var host = new CoreHost();
        TestMedia.Jpeg(host.Path("source", "a.jpg"), SKColors.Red, new DateTime(2021, 6, 15));
        var gate = host.Get<IFeatureGateService>();

        // Two runs from the same source into separate targets, differing only in the verification
        // level.
        await host.Get<ICleanProcessor>().RunAsync(host.Path("source"), host.Path("size-only"), DuplicateHandling.Skip,
            false, CopyVerificationLevel.SizeOnly, ImportMediaFilter.All, CancellationToken.None);
        Assert.DoesNotContain(gate.DrainHits(), h => h.StartsWith(nameof(ProductFeature.ByteForByteVerification)));

        await host.Get<ICleanProcessor>().RunAsync(host.Path("source"), host.Path("full"), DuplicateHandling.Skip,
            false, CopyVerificationLevel.Full, ImportMediaFilter.All, CancellationToken.None);
        // Exactly one hit for the byte-for-byte feature, and only from the Full run.
        Assert.Single(gate.DrainHits(), h => h.StartsWith(nameof(ProductFeature.ByteForByteVerification)));
    }

    [Fact]
    public async Task A_sequential_organize_that_skips_keeps_the_photo_already_in_the_day_folder()
    {
        using var host = new CoreHost();
        var day = new DateTime(2021, 6, 15, 10, 0, 0);
        // Same file name and same day, but different colours, so the bytes tell which file was
        // kept.
        var first = host.Path("one", "p.jpg"); var second = host.Path("two", "p.jpg");
        TestMedia.Jpeg(first, SKColors.Red, day);
        TestMedia.Jpeg(second, SKColors.Blue, day);
        // The history only supplies the destination folder for the organizer.
        var history = new ProcessingHistory { DestinationDirectory = host.Path("library") };

        // The organizer is called directly, with first listed before second.
        await host.Get<IDirectoryOrganizer>().OrganizeMediaAsync(
            new[] { new MediaFile(first, "p.jpg", day, MediaType.Photo), new MediaFile(second, "p.jpg", day, MediaType.Photo) },
            history, CancellationToken.None);

        var copy = Assert.Single(Directory.GetFiles(history.DestinationDirectory, "p.jpg", SearchOption.AllDirectories));
        // The kept copy has first's bytes: the earlier file stays and the later one is skipped.
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(copy));
    }

    [Fact]
    public async Task A_cancelled_organize_run_copies_nothing_and_records_no_history()
    {
        using var host = new CoreHost();
        var source = host.Path("source");
        var target = host.Path("library");
        TestMedia.Jpeg(Path.Combine(source, "a.jpg"), SKColors.Red, new DateTime(2021, 6, 15));
        var processor = host.Get<ICleanProcessor>();
        ProcessingCompletedEventArgs? completed = null;
        processor.ProcessingCompleted += (_, e) => completed = e;

        // The token is already cancelled before the run begins.
        await processor.RunAsync(source, target, DuplicateHandling.Skip, true, CopyVerificationLevel.SizeOnly,
            ImportMediaFilter.All, new CancellationToken(true));

        // The completion event is still raised, and it reports Canceled.
        Assert.True(completed?.Canceled);
        // The target folder may not exist at all, which also counts as nothing copied.
        Assert.False(Directory.Exists(target) && Directory.EnumerateFiles(target, "a.jpg", SearchOption.AllDirectories).Any());
        Assert.Equal(0, host.Get<IHistoryService>().GetHistoryCount());
    }

    [Fact]
    public async Task Stop_while_files_are_copied_ends_the_run_as_cancelled()
    {
        using var host = new CoreHost();
        var source = host.Path("source");
        // Six photos on six consecutive days starting at day 15.
        for (var i = 0; i < 6; i++)
            TestMedia.Jpeg(Path.Combine(source, $"p{i}.jpg"), SKColors.Red, new DateTime(2021, 6, 15 + i));
        var processor = host.Get<ICleanProcessor>();
        ProcessingCompletedEventArgs? completed = null;
        processor.ProcessingCompleted += (_, e) => completed = e;
        processor.ProgressChanged += (_, e) =>
        {
            // Cancel is requested once batch 3 reports at least one file processed; the host turns
            // parallel processing off, so progress arrives in order.
            if (e.CurrentBatch == 3 && e.ActualFilesProcessed >= 1) processor.Cancel();
        };

        await processor.RunAsync(source, host.Path("library"), DuplicateHandling.Skip, true,
            CopyVerificationLevel.SizeOnly, ImportMediaFilter.All, CancellationToken.None);

        Assert.True(completed?.Canceled);
        // A stop mid-copy leaves no error files, so cancellation is not recorded as failed copies.
        Assert.Empty(completed!.History.ErrorFiles);
        Assert.Equal(0, host.Get<IHistoryService>().GetHistoryCount());
    }
}
