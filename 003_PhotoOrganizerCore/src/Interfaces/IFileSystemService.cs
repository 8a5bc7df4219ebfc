/*
 * Thin wrapper over file and directory operations, so callers can be tested without the disk.
 */
namespace PhotoOrganizer.Core.Interfaces;

public interface IFileSystemService
{
    IEnumerable<string> GetFiles(string directory, string searchPattern, SearchOption searchOption);
    void CreateDirectory(string path);
    /// <summary>
    /// Copies a file, creating the destination folder first when it is missing.
    /// </summary>
    void CopyFile(string sourcePath, string destinationPath, bool overwrite = false);
    bool FileExists(string path);
    bool DirectoryExists(string path);
    string ReadAllText(string path);
    void WriteAllText(string path, string contents);
    Stream OpenRead(string path);
    IEnumerable<string> GetDirectories(string path);
    IEnumerable<string> GetFiles(string path);
    void MoveDirectory(string sourcePath, string destinationPath);
    /// <summary>
    /// Moves a file, creating the destination folder first when it is missing.
    /// </summary>
    void MoveFile(string sourcePath, string destinationPath);
    /// <summary>
    /// Deletes a folder and everything in it.
    /// </summary>
    void DeleteDirectory(string path);
}
