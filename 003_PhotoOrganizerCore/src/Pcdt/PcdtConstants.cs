/*
 * Byte sizes and offsets for the app's binary files: a shared 32-byte header followed by
 * fixed-size records for history entries, device entries or device keys, selected by the file-type
 * code.
 */
namespace PhotoOrganizer.Core.Pcdt;

public static class PcdtConstants
{
    public static readonly byte[] Magic = "PCDT"u8.ToArray();
    public const ushort CurrentVersion = 1;
    public const int HeaderSize = 32;
    public const int AssetIdSize = 64;

    public static class FileType
    {
        public const ushort MobileHistory = 1;
        public const ushort DeviceRegistry = 2;
        public const ushort DeviceSecrets = 4;
    }

    /// <summary>
    /// Header fields: a 4-byte magic, 2-byte version, 2-byte file type, two 8-byte times, and the
    /// entry count at 24.
    /// </summary>
    public const int OffsetMagic = 0;
    public const int OffsetVersion = 4;
    public const int OffsetFileType = 6;
    public const int OffsetCreatedAt = 8;
    public const int OffsetModifiedAt = 16;
    public const int OffsetEntryCount = 24;

    /// <summary>
    /// A history entry is a 64-byte asset ID followed by two 8-byte fields at 64 and 72.
    /// </summary>
    public const int EntrySize = 80;
    public const int EntryOffsetAssetId = 0;
    public const int EntryOffsetImportedAt = 64;
    public const int EntryOffsetPhotoDate = 72;

    public const int DeviceNameSize = 64;
    public const int MobileOsSize = 16;
    /// <summary>
    /// 64 + 64 + 32 = 160 bytes: first seen at 128, last seen at 136, and a 16-byte OS field at 144
    /// that ends exactly at 160.
    /// </summary>
    public const int DeviceEntrySize = AssetIdSize + DeviceNameSize + 32;
    public const int DeviceEntryOffsetId = 0;
    public const int DeviceEntryOffsetName = AssetIdSize;
    public const int DeviceEntryOffsetFirstSeen = AssetIdSize + DeviceNameSize + 0;
    public const int DeviceEntryOffsetLastSeen = AssetIdSize + DeviceNameSize + 8;
    public const int DeviceEntryOffsetOs = AssetIdSize + DeviceNameSize + 16;

    public const int DeviceSecretKeySize = 32;
    /// <summary>
    /// 64-byte ID plus 32-byte key, 96 bytes per entry.
    /// </summary>
    public const int DeviceSecretEntrySize = AssetIdSize + DeviceSecretKeySize;
    public const int DeviceSecretOffsetId = 0;
    public const int DeviceSecretOffsetKey = AssetIdSize;
}
