/*
 * Gives each verified file a status from Verified (0) to Error (3) and names the kinds of issue
 * found. Issues range from MissingFromLibrary (0) to ReadError (6), and all values are explicit so
 * stored numbers keep their meaning.
 */
namespace PhotoOrganizer.Core.Models;

public enum ImportVerificationFileStatus
{
    Verified = 0,
    AlreadyVerified = 1,
    Warning = 2,
    Error = 3,
}

public enum ImportVerificationIssueType
{
    MissingFromLibrary = 0,
    SizeMismatch = 1,
    MetadataMismatch = 2,
    ChecksumMismatch = 3,
    ThumbnailMissing = 4,
    PresentElsewhere = 5,
    ReadError = 6,
}
