/*
 * Test data: small JPEG files, with or without an EXIF DateTimeOriginal, and a video file whose
 * date is only in its name; a Core service provider whose application data lives in a fresh
 * temporary folder; and a wait that runs the UI dispatcher until a condition holds.
 */
using System.Text;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using PhotoOrganizer.Core.Extensions;
using SkiaSharp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selletix.Tests;

public static class TestMedia
{
    /// <summary>Writes a 16x16 JPEG of the given colour; with a date, an EXIF DateTimeOriginal too.</summary>
    public static string Jpeg(string path, SKColor color, DateTime? taken = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new SKBitmap(16, 16);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        var jpeg = data.ToArray();
        if (taken is { } t)
        {
            var exif = ExifSegment(t);
            jpeg = jpeg[..2].Concat(exif).Concat(jpeg[2..]).ToArray();
        }
        File.WriteAllBytes(path, jpeg);
        return path;
    }

    /// <summary>A video file with no metadata; its date is in its name (VID_yyyyMMdd_HHmmss.mp4).</summary>
    public static string Video(string directory, DateTime taken)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"VID_{taken:yyyyMMdd_HHmmss}.mp4");
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("not a real movie, only its name carries the date"));
        return path;
    }

    // APP1 "Exif" segment: IFD0 with an ExifIFD pointer, the Exif IFD with DateTimeOriginal.
    private static byte[] ExifSegment(DateTime taken)
    {
        var tiff = new List<byte>();
        void U16(int v) => tiff.AddRange(BitConverter.GetBytes((ushort)v));
        void U32(int v) => tiff.AddRange(BitConverter.GetBytes(v));
        tiff.AddRange("II*\0"u8.ToArray()); U32(8);
        U16(1); U16(0x8769); U16(4); U32(1); U32(26); U32(0);
        U16(1); U16(0x9003); U16(2); U32(20); U32(44); U32(0);
        tiff.AddRange(Encoding.ASCII.GetBytes(taken.ToString("yyyy:MM:dd HH:mm:ss") + "\0"));
        var body = "Exif\0\0"u8.ToArray().Concat(tiff).ToArray();
        var length = body.Length + 2;
        return new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(body).ToArray();
    }
}

/// <summary>A temporary folder with the Core services as the program registers them.</summary>
public sealed class CoreHost : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selletix-test-").FullName;
    public ServiceProvider Services { get; }

    public CoreHost(Action<IServiceCollection>? configure = null)
    {
        // GetFolderPath gives "" for a folder that does not exist, so the folder is made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path("appdata")).FullName);
        var services = new ServiceCollection();
        services.AddPhotoOrganizerCore(o => o.UseParallelProcessing = false);
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public void Dispose()
    {
        Services.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public static class Ui
{
    /// <summary>Runs the UI dispatcher until the condition holds; fails once the seconds have passed.</summary>
    public static void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }
}
