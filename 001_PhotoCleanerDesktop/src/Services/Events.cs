/*
 * Defines the messages passed between the pairing and library services, and the JSON shape of
 * libraries sent to mobile clients. LibraryDto uses lowercase JSON names and converts between the
 * LibraryLayout enum and its wire strings. The root-directory request carries a
 * TaskCompletionSource, so the handler answers by completing it and the requester awaits that
 * task.
 */
using PhotoOrganizer.Core.Models;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using System;
namespace PhotoCleaner.Desktop.Services;

/// <summary>Déclenché quand le TPC génère un code d'appairage.</summary>
public record PairingCodeGeneratedEventArgs(string PairingCode, string? DeviceName = null);

/// <summary>Bibliothèque telle qu'exposée aux clients mobiles via le TPC.</summary>
public sealed record LibraryDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("isDefault")] bool IsDefault,
    [property: JsonPropertyName("layout")] string Layout = LibraryDto.LayoutByDate)
{
    // Valeurs exposées en JSON, conformes à la spec (« byDate » | « pool »).
    // « flat » est accepté en entrée (clients existants) et normalisé en pool.
    public const string LayoutByDate = "byDate";
    public const string LayoutPool = "pool";
    public const string LayoutPoolLegacy = "flat";

    /// <summary>
    /// Only LibraryLayout.Pool becomes "pool"; every other value is sent as "byDate", and the
    /// legacy "flat" is never emitted.
    /// </summary>
    public static string ToWire(LibraryLayout layout) => layout == LibraryLayout.Pool
        ? LayoutPool : LayoutByDate;

    /// <summary>
    /// Matching ignores case: "pool" or "flat" gives Pool, while anything else, including null or
    /// an unknown string, gives ByDate; so "FLAT" comes back out of ToWire as "pool".
    /// </summary>
    public static LibraryLayout FromWire(string? layout) => string.Equals(
        layout, LayoutPool, System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(layout, LayoutPoolLegacy, System.StringComparison.OrdinalIgnoreCase)
            ? LibraryLayout.Pool : LibraryLayout.ByDate;
}

/// <summary>Demande du dossier racine d'une bibliothèque mobile pour un appareil.</summary>
public sealed record MobileLibraryRootRequestedEventArgs(
    string DeviceId,
    string LibraryName,
    TaskCompletionSource<string> RootDirectory);

/// <summary>Déclenché quand une bibliothèque mobile a été créée sur le disque.</summary>
public sealed record MobileLibraryCreatedEventArgs(
    string DeviceId,
    string LibraryName,
    string DirectoryPath,
    string RootDirectory);
