/*
 * Exposes System.IO file and directory operations through IFileSystemService. Most methods forward
 * directly to File or Directory. CopyFile and MoveFile first create the destination's parent
 * directory.
 */
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

public class FileSystemService : IFileSystemService
{
    public IEnumerable<string> GetFiles(string directory, string searchPattern, SearchOption searchOption)
    {
        // The result is returned as an eager array, and the call throws if the directory does not
        // exist.
        return Directory.GetFiles(directory, searchPattern, searchOption);
    }

    public void CreateDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            // Directory.CreateDirectory also creates any missing parent directories.
            Directory.CreateDirectory(path);
        }
    }

    public void CopyFile(string sourcePath, string destinationPath, bool overwrite = false)
    {
        // Ensure destination directory exists
        var destinationDir = Path.GetDirectoryName(destinationPath);
        // Empty for a bare file name or a root path, in which case no directory is created.
        if (!string.IsNullOrEmpty(destinationDir))
        {
            CreateDirectory(destinationDir);
        }
        
        // With overwrite false, an existing destination makes File.Copy throw.
        File.Copy(sourcePath, destinationPath, overwrite);
    }

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    public string ReadAllText(string path)
    {
        return File.ReadAllText(path);
    }

    public void WriteAllText(string path, string contents)
    {
        File.WriteAllText(path, contents);
    }

    public Stream OpenRead(string path)
    {
        return File.OpenRead(path);
    }

    public IEnumerable<string> GetDirectories(string path)
    {
        return Directory.GetDirectories(path);
    }

    public IEnumerable<string> GetFiles(string path)
    {
        // Top-level files only; subdirectories are not searched.
        return Directory.GetFiles(path);
    }

    public void MoveDirectory(string sourcePath, string destinationPath)
    {
        Directory.Move(sourcePath, destinationPath);
    }

    public void MoveFile(string sourcePath, string destinationPath)
    {
        // Ensure destination directory exists
        var destinationDir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(destinationDir))
        {
            CreateDirectory(destinationDir);
        }
        
        // File.Move is called without overwrite, so an existing destination file throws.
        File.Move(sourcePath, destinationPath);
    }

    public void DeleteDirectory(string path)
    {
        // Deletes all contents recursively, and throws if the path does not exist.
        Directory.Delete(path, recursive: true);
    }
}
