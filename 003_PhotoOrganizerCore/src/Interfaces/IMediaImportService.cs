/*
 * Finds which files in a source directory already exist in a target directory under a media
 * filter, returned either as FileInfo objects or as FileSignature keys.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

public interface IMediaImportService
{
    List<FileInfo> GetAlreadyImportedFiles(string sourceDir, string targetDir, ImportMediaFilter filter);
    List<FileSignature> GetAlreadyImportedFileKeys(string sourceDir, string targetDir, ImportMediaFilter filter);
}
