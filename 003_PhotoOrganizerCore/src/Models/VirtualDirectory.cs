/*
 * In-memory tree of folders used to plan an organized layout: each node has a name, its media
 * files and child nodes, and both lists start empty and are never replaced because they are
 * get-only.
 */
namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Represents a virtual directory structure for photo organization
/// </summary>
public class VirtualDirectory
{
    /// <summary>
    /// Gets the name of the directory
    /// </summary>
    public string Name { get; }
    
    /// <summary>
    /// Gets the list of media files (photos and videos) stored in this directory
    /// </summary>
    public List<MediaFile> MediaFiles { get; } = new();
    
    /// <summary>
    /// Gets the list of subdirectories
    /// </summary>
    public List<VirtualDirectory> Subdirectories { get; } = new();
    
    /// <summary>
    /// Constructs a new VirtualDirectory with the specified name
    /// </summary>
    /// <param name="name">The name of the directory</param>
    public VirtualDirectory(string name)
    {
        // The name is stored as given, without checks.
        Name = name;
    }
}
