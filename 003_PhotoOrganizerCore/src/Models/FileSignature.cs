/*
 * Cheap file identity from name and byte length, usable as a hashed key. Equality ignores name
 * case by ordinal rules and the hash uses the same comparer, so IMG_01.JPG at 2048 bytes equals
 * img_01.jpg at 2048, but not at 2049.
 */
namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Signature d'identification rapide d'un fichier : son nom et sa taille.
/// Le nom est comparé sans tenir compte de la casse.
/// </summary>
public readonly struct FileSignature : IEquatable<FileSignature>
{
    public FileSignature(string? name, long length)
    {
        Name = name;
        Length = length;
    }

    /// <summary>
    /// May be null; two null names are equal, and null never equals a set name.
    /// </summary>
    public string? Name { get; }

    public long Length { get; }

    /// <summary>
    /// Égalité : nom identique à la casse près et même taille.
    /// </summary>
    public bool Equals(FileSignature other) =>
        string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) && Length == other.Length;

    /// <inheritdoc cref="object.Equals(object)"/>
    public override bool Equals(object? obj) => obj is FileSignature other && Equals(other);

    /// <summary>
    /// Cohérent avec <see cref="Equals(FileSignature)"/> : le hachage du nom ignore la casse.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty), Length);
}
