/*
 * Returns a machine identifier string, worked out once and then cached for the life of the
 * instance. Resolve picks the source by platform. On macOS it asks sysctl for kern.hostuuid and
 * falls back to the IOPlatformUUID registry property through IOKit and CoreFoundation. On Linux it
 * reads the first non-blank machine-id file, and on any other OS it reads the MachineGuid registry
 * value. Every lookup swallows its own failures, and when nothing is found the result is an empty
 * string, never an exception.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using PhotoOrganizer.Core.Interfaces;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Exposes the host machine uuid.
/// macOS reads kern.hostuuid (with an IOPlatformUUID fallback via IOKit and CoreFoundation);
/// Windows reads the MachineGuid registry value; Linux reads /etc/machine-id.
/// </summary>
public sealed class MachineIdentityService : IMachineIdentityService
{
    #region fields

    /// <summary>
    /// _gate serializes the first resolution, so concurrent callers see one value, which is kept in
    /// _machineGuid.
    /// </summary>
    private readonly object _gate = new object();
    private string? _machineGuid;

    /// <summary>
    /// The encoding is passed both when creating the key string and when reading the value back.
    /// </summary>
    private const uint CFStringEncodingUtf8 = 0x08000100;

    #endregion

    #region native interop

    [DllImport("libc", SetLastError = true)]
    private static extern int sysctlbyname(
        [MarshalAs(UnmanagedType.LPStr)] string name,
        byte[]? oldp,
        ref nint oldlenp,
        byte[]? newp,
        nint newlen);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CharSet = CharSet.Ansi)]
    private static extern nint IOServiceMatching([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    private static extern nint IOServiceGetMatchingService(uint mainPort, nint matching);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    private static extern nint IORegistryEntryCreateCFProperty(
        nint entry,
        nint key,
        nint allocator,
        uint options);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    private static extern int IOObjectRelease(nint obj);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CharSet = CharSet.Ansi)]
    private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPStr)] string value, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(nint value, byte[] buffer, nint bufferSize, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRelease(nint value);

    #endregion

    #region functions

    public string GetMachineGuid()
    {
        lock (_gate)
        {
            // ??= stores whatever Resolve returns, including an empty string, so a failed lookup
            // keeps returning empty for as long as this instance lives.
            return _machineGuid ??= Resolve();
        }
    }

    private static string Resolve()
    {
        if (OperatingSystem.IsMacOS())
        {
            // Each macOS reader returns null on any failure, so the chain falls through to the
            // IOKit lookup and then to empty.
            return ReadMacHostUuid() ?? ReadMacIoPlatformUuid() ?? string.Empty;
        }

        if (OperatingSystem.IsLinux())
        {
            return ReadLinuxMachineId() ?? string.Empty;
        }

        // Any OS that is neither macOS nor Linux takes the registry path; a missing key, a missing
        // value, a blank value or an exception all give an empty string.
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            string? guid = key?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrWhiteSpace(guid))
            {
                return guid;
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    private static string? ReadMacHostUuid()
    {
        try
        {
            nint size = 0;
            // The first call passes no buffer and only reports the needed size into size; the
            // second call fills a buffer of that size.
            if (sysctlbyname("kern.hostuuid", null, ref size, null, 0) != 0 || size <= 0)
            {
                return null;
            }

            byte[] buffer = new byte[size];
            if (sysctlbyname("kern.hostuuid", buffer, ref size, null, 0) != 0)
            {
                return null;
            }

            // The value comes back NUL-terminated, so trailing NULs and whitespace are trimmed.
            return Encoding.ASCII.GetString(buffer).TrimEnd('\0').Trim();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadMacIoPlatformUuid()
    {
        nint key = IntPtr.Zero;
        nint value = IntPtr.Zero;
        nint service = IntPtr.Zero;
        try
        {
            // Each step returns null on a zero handle, and finally releases whatever handles were
            // created.
            nint matching = IOServiceMatching("IOPlatformExpertDevice");
            if (matching == IntPtr.Zero)
            {
                return null;
            }

            // matching is not released here, because IOServiceGetMatchingService takes ownership
            // of it.
            service = IOServiceGetMatchingService(0, matching);
            if (service == IntPtr.Zero)
            {
                return null;
            }

            key = CFStringCreateWithCString(IntPtr.Zero, "IOPlatformUUID", CFStringEncodingUtf8);
            if (key == IntPtr.Zero)
            {
                return null;
            }

            value = IORegistryEntryCreateCFProperty(service, key, IntPtr.Zero, 0);
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // 64 bytes fits a 36-character UUID string plus its terminator; if the value does not
            // fit, CFStringGetCString returns false and the method returns null.
            byte[] buffer = new byte[64];
            return CFStringGetCString(value, buffer, buffer.Length, CFStringEncodingUtf8)
                ? Encoding.UTF8.GetString(buffer).TrimEnd('\0').Trim()
                : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Only non-zero handles are released, so an early return after a failed step releases
            // just the handles that step created.
            if (value != IntPtr.Zero) CFRelease(value);
            if (key != IntPtr.Zero) CFRelease(key);
            if (service != IntPtr.Zero) IOObjectRelease(service);
        }
    }

    private static string? ReadLinuxMachineId()
    {
        try
        {
            // The two files are tried in order, and the first non-blank, trimmed content wins; a
            // read exception ends the search with null.
            foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    string id = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        return id;
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }

    #endregion
}
