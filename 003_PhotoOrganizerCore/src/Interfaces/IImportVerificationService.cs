/*
 * Compares a source directory with a library directory under the given options and returns a
 * report. Both progress sinks default to null, so callers can skip live progress and per-file
 * results.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IImportVerificationService
{
    Task<ImportVerificationReport> VerifyAsync(
        string sourceDirectory,
        string libraryDirectory,
        ImportVerificationOptions options,
        IProgress<ImportVerificationProgress>? progress = null,
        IProgress<ImportVerificationFileResult>? fileResults = null,
        CancellationToken cancellationToken = default);
}
