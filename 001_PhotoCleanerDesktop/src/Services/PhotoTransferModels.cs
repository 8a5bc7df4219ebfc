using System;
using System.Text.Json.Serialization;

namespace PhotoCleaner.Desktop.Services
{
    /// <summary>
    /// Describes a single photo or video being received in a batch transfer.
    /// </summary>
    public record BatchMediaInfo(
        [property: JsonPropertyName("assetId")] string AssetId,
        [property: JsonPropertyName("fileName")] string FileName,
        [property: JsonPropertyName("isVideo")] bool IsVideo);

    /// <summary>
    /// Event payload fired when a batch file transfer session begins.
    /// </summary>
    public record BatchTransferStartedInfo(
        int Count,
        System.Collections.Generic.IReadOnlyList<BatchMediaInfo> Items,
        string? DeviceId = null,
        string? LibraryName = null,
        string? LibraryPath = null);

    /// <summary>
    /// Event payload fired after a photo or video file has been saved and its thumbnail generated.
    /// </summary>
    public record PhotoReceivedInfo(string FilePath, string FileName, DateTime ReceivedAt, System.Guid TransferId, string? DeviceId = null, string? AssetId = null, string? ThumbPath = null);

    /// <summary>
    /// Event payload fired the moment a file+thumbnail begin arriving from the phone — carries
    /// the phone-computed asset_id so the receiver desktop can render a spinner placeholder in
    /// the grid while the bytes and thumbnail trickle in.
    /// </summary>
    public record PhotoTransferStartedInfo(string FileName, bool IsVideo, System.Guid TransferId, string? DeviceId = null, string? AssetId = null);

    /// <summary>
    /// Progress update for an in-flight photo transfer.
    /// Progress is in [0.0, 1.0].
    /// </summary>
    public record PhotoTransferProgressedInfo(string AssetId, double Progress);
}
