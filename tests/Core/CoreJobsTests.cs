/*
 * One test a Core job, through the services as AddPhotoOrganizerCore registers them, on files the
 * test writes: organize a folder, import, verify an import, the library registry and index,
 * transfer between libraries, and the terms version.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Options;
using PhotoOrganizer.Core.Services;
using SkiaSharp;

namespace Selletix.Tests.Core;

/// <summary>
/// Each test builds a fresh CoreHost, so every registry, index and history starts empty inside its
/// own temporary folder. The test writes small media files there and drives one job through the
/// interfaces resolved from that provider. Assertions then check two things: where files land on
/// disk, and what the services recorded about the run. Organize and transfer are shown to copy,
/// because their sources still exist afterwards; a move import is shown to delete its source. The
/// terms test swaps in an HttpClient whose handler answers every request with a fixed JSON body.
/// </summary>
public class CoreJobsTests
{
    /// <summary>
    /// Shared capture time. Tests add days or years to it so each file falls into a known year and
    /// day folder.
    /// </summary>
    private static readonly DateTime June15 = new(2021, 6, 15, 10, 30, 0);

    /// <summary>
    /// Finds a file by name anywhere under root. Single throws on zero or several matches, so the
    /// call itself asserts that the job placed exactly one copy.
    /// </summary>
    private static string Single(string root, string fileName) =>
        Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories).Single();

    [Fact]
    public async Task Organize_copies_into_date_folders_writes_reports_and_records_the_run()
    {
        using var host = new CoreHost();
        var source = host.Path("source");
        var target = host.Path("library");
        TestMedia.Jpeg(Path.Combine(source, "a.jpg"), SKColors.Red, June15);
        var b1 = TestMedia.Jpeg(Path.Combine(source, "sub", "b.jpg"), SKColors.Blue, June15.AddYears(1));
        // The organizer flags a repeat inside the source; it counts as a source duplicate only.
        File.Copy(b1, Directory.CreateDirectory(Path.Combine(source, "again")).FullName + "/b.jpg");
        // The video carries no metadata, so the later check on its year folder only passes if the
        // date is read from the VID_ name.
        TestMedia.Video(source, new DateTime(2020, 1, 2, 3, 4, 5));
        // Already in the library: with Skip it stays as it is.
        var existing = TestMedia.Jpeg(Path.Combine(target, "2021", "x", "a.jpg"), SKColors.Green);

        // The handler is attached before RunAsync so the completion event raised by the run is
        // captured.
        var processor = host.Get<ICleanProcessor>();
        ProcessingCompletedEventArgs? completed = null;
        processor.ProcessingCompleted += (_, e) => completed = e;
        await processor.RunAsync(source, target, DuplicateHandling.Skip, true, CopyVerificationLevel.SizeOnly,
            ImportMediaFilter.All, CancellationToken.None);

        Assert.NotNull(completed);
        Assert.False(completed!.Canceled);
        var b = Single(target, "b.jpg");
        // The first segment of b's path relative to target is its year folder, and its parent
        // folder is the day. For a date one year after June15, that pair is the following year and
        // "15".
        Assert.Equal(["2022", "15"], [Path.GetRelativePath(target, b).Split(Path.DirectorySeparatorChar)[0],
            Path.GetFileName(Path.GetDirectoryName(b))]);
        var video = Single(target, "VID_20200102_030405.mp4");
        Assert.StartsWith(Path.Combine(target, "2020"), video);
        Assert.True(File.Exists(Path.Combine(source, "a.jpg")), "organize copies, it does not move");
        // The pre-placed green a.jpg survives, so Skip left it in place rather than overwriting it
        // with the red source.
        Assert.True(File.Exists(existing));
        // Reports may sit in a subfolder of the library, hence the search through all directories.
        foreach (var report in new[] { "structure.md", "mapping.md", "summary.md", "mapping.csv" })
            Assert.NotEmpty(Directory.EnumerateFiles(target, report, SearchOption.AllDirectories));
        var histories = host.Get<IHistoryService>();
        Assert.Equal(1, histories.GetHistoryCount());
        // A lower bound rather than an exact number, since the test does not pin how the repeat
        // and the skipped file are counted.
        Assert.True(host.Get<IStatisticsService>().GetTotalMediaProcessed() >= 2);
        var run = Assert.Single(await histories.LoadAllHistoriesAsync());
        // The tuple checks both counters at once: the repeat under "again" counts only as a source
        // duplicate, and nothing counts as a library duplicate.
        Assert.Equal((0, 1), (run.DuplicateCount, run.SourceDuplicateCount));
    }

    [Fact]
    public async Task Import_copies_then_moves_and_skips_what_the_library_already_has()
    {
        using var host = new CoreHost();
        var library = host.Path("library");
        // The folder must be registered as a library before importing into it; the created flag is
        // discarded.
        host.Get<ILibraryService>().AddOrGet(library, out _);
        var card = host.Path("card");
        var a = TestMedia.Jpeg(Path.Combine(card, "a.jpg"), SKColors.Red, June15);
        var b = TestMedia.Jpeg(Path.Combine(card, "b.jpg"), SKColors.Blue, June15.AddDays(1));
        var import = host.Get<IImportService>();
        // Progress callback that ignores every report.
        Task NoProgress(ImportFileProgress _) => Task.CompletedTask;

        // The false argument is the move flag, so this import copies and a stays on the card.
        var copy = await import.ImportAsync([a], library, false, NoProgress, CancellationToken.None);
        Assert.Equal(1, copy.Imported);
        Assert.True(File.Exists(a));
        Assert.True(File.Exists(Assert.Single(copy.ImportedDestinationPaths)));

        // Second import with the move flag on: a is already in the library and counts as a
        // duplicate, while only b is imported and moved.
        var again = await import.ImportAsync([a, b], library, true, NoProgress, CancellationToken.None);
        Assert.Equal(1, again.Duplicates);
        Assert.Equal(1, again.Imported);
        Assert.False(File.Exists(b), "a moved source is deleted");
        Assert.Equal("b.jpg", Path.GetFileName(Assert.Single(again.ImportedDestinationPaths)));
    }

    [Fact]
    public async Task Verify_reports_a_file_missing_from_the_library_and_one_that_changed()
    {
        using var host = new CoreHost();
        var library = host.Path("library");
        host.Get<ILibraryService>().AddOrGet(library, out _);
        var card = host.Path("card");
        var kept = TestMedia.Jpeg(Path.Combine(card, "kept.jpg"), SKColors.Red, June15);
        var lost = TestMedia.Jpeg(Path.Combine(card, "lost.jpg"), SKColors.Blue, June15);
        var changed = TestMedia.Jpeg(Path.Combine(card, "changed.jpg"), SKColors.Green, June15);
        // All three are copied, not moved, so the card keeps the originals the verifier compares
        // against.
        var result = await host.Get<IImportService>().ImportAsync([kept, lost, changed], library, false,
            _ => Task.CompletedTask, CancellationToken.None);
        File.Delete(result.ImportedDestinationPaths.Single(p => p.EndsWith("lost.jpg")));
        // Appending text changes the library copy's length, which is reported as SizeMismatch even
        // with checksums enabled.
        File.AppendAllText(result.ImportedDestinationPaths.Single(p => p.EndsWith("changed.jpg")), "tail");

        var report = await host.Get<IImportVerificationService>().VerifyAsync(card, library,
            new ImportVerificationOptions { IncludeChecksum = true });

        // Three scanned and one verified: kept is the only file whose library copy is still
        // intact.
        Assert.Equal(3, report.TotalScanned);
        Assert.Equal(1, report.VerifiedCount);
        Assert.Contains(report.Issues, i => i.SourcePath == lost && i.Type == ImportVerificationIssueType.MissingFromLibrary);
        Assert.Contains(report.Issues, i => i.SourcePath == changed && i.Type == ImportVerificationIssueType.SizeMismatch);
    }

    [Fact]
    public async Task Libraries_are_registered_indexed_soft_deleted_restored_and_copied()
    {
        using var host = new CoreHost();
        var libraries = host.Get<ILibraryService>();
        var first = host.Path("first");
        // The second library folder is created up front and made absolute so it exists as a
        // transfer target.
        var second = Directory.CreateDirectory(host.Path("second")).FullName;
        var a = TestMedia.Jpeg(Path.Combine(first, "2021", "06", "15", "a.jpg"), SKColors.Red, June15);
        TestMedia.Jpeg(Path.Combine(first, "2021", "06", "15", "b.jpg"), SKColors.Blue, June15);

        var entry = libraries.AddOrGet(first, out var created);
        Assert.True(created);
        // Adding the same path again must return the very same entry object, with created now
        // false.
        Assert.Same(entry, libraries.AddOrGet(first, out created));
        Assert.False(created);
        var other = libraries.AddOrGet(second, out _, LibraryLayout.Pool);
        // Changing the default to the Pool library is read back through DefaultLibrary.
        libraries.SetDefault(other.Id);
        Assert.Equal(other.Id, libraries.DefaultLibrary?.Id);
        libraries.Rename(entry.Id, "Holidays");
        Assert.Equal("Holidays", libraries.FindByPath(first)?.Name);

        var content = host.Get<ILibraryContentService>();
        // Indexes the two JPEGs written under first's date folders.
        await content.ScanLibraryAsync(first, _ => { }, CancellationToken.None, default, null);
        Assert.Equal(2, content.GetEntries(first).Count);
        // Removal moves a's entry to the deleted list while the file itself stays, as the later
        // File.Exists check shows.
        content.RemoveEntries(first, [a]);
        var deleted = Assert.Single(content.GetDeletedEntries(first));
        Assert.Single(content.GetEntries(first));
        // RestoreEntries returns how many entries came back: one here.
        Assert.Equal(1, content.RestoreEntries(first, [deleted]));
        Assert.Equal(2, content.GetEntries(first).Count);

        // Copies a into the second library, which must then hold one a.jpg while the original
        // remains.
        var transfer = await host.Get<ILibraryTransferService>().CopyToLibraryAsync([a], second);
        Assert.Equal([a], transfer.SucceededSourcePaths);
        Assert.Single(Directory.EnumerateFiles(second, "a.jpg", SearchOption.AllDirectories));
        Assert.True(File.Exists(a));

        libraries.Remove(other.Id);
        Assert.Null(libraries.FindById(other.Id));
    }

    [Fact]
    public async Task Terms_version_is_the_newest_terms_date_and_acceptance_is_kept()
    {
        // Two terms entries and a privacy entry; the privacy date is newer than both terms dates.
        const string versions = """{"terms":"2024-05-01","terms.eu":"2025-01-10","privacy":"2026-01-01"}""";
        using var host = new CoreHost(services =>
        {
            services.Configure<ApiEndpointsOptions>(o => o.LegalVersions = "http://legal.test/version.json");
            // Registered as transient so every client the terms service resolves uses the canned
            // handler.
            services.AddTransient(_ => new HttpClient(new AnswerHandler(versions)));
        });
        var terms = host.Get<ITermsOfServiceService>();

        var version = await terms.GetCurrentTermsVersionAsync();
        // The newer of the two terms entries wins, and the privacy entry is ignored even though it
        // is newest.
        Assert.Equal("2025-01-10", version);
        Assert.True(terms.IsAcceptanceRequired(version));
        terms.AcceptTerms(version!);
        Assert.True(terms.HasAcceptedTerms);
        Assert.False(terms.IsAcceptanceRequired(version));
        // A version newer than the accepted one requires acceptance again.
        Assert.True(terms.IsAcceptanceRequired("2026-02-01"));
    }

    /// <summary>
    /// Returns 200 with the fixed JSON for every request, whatever its method or address.
    /// </summary>
    private sealed class AnswerHandler(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }
}
