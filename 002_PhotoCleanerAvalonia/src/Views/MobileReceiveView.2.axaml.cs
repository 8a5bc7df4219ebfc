/*
 * Shows a QR code that carries this PC's address, port and MAC so a phone can find it, and keeps
 * status texts in line with the receiver's events and a repeating reachability probe. On the first
 * attach, the receiver's events are wired to the UI thread; on each attach, the QR code is built (which also starts the
 * beacon), the discovery server starts, and probing begins. Probing pings the last MAC a connected
 * phone reported, resolved to an IP; before any phone reports, it sweeps the local subnet instead.
 * On detach, the beacon stops and the shared HttpClient is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using PhotoCleaner.Desktop.Common.Services;
using QRCoder;
using SkiaSharp;

namespace PhotoCleaner.Avalonia.Views;

public partial class MobileReceiveView : UserControl
{
    private readonly SyncReceiver _receiver = new();
    /// <summary>
    /// Every probe uses this client, so each ping waits at most 5 seconds.
    /// </summary>
    private HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    private bool _handlersWired;
    private int _probeGeneration;
    /// <summary>
    /// Only HandleMobileConnected sets this; once it is non-null, probing switches from the subnet
    /// sweep to this one device.
    /// </summary>
    private string? _lastSeenMacAddress;

    public MobileReceiveView()
    {
        InitializeComponent();
        this.AttachedToVisualTree += OnAttached;
        this.DetachedFromVisualTree += OnDetached;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        var dispatcher = Dispatcher.UIThread;
        if (_handlersWired)
        {
            _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
        }
        else
        {
            _handlersWired = true;
            // Each handler updates controls, so it is posted to the UI dispatcher rather than run
            // directly.
            _receiver.Received += o => dispatcher.Post(() => OnCompleted(o, null));
            _receiver.ReceivedFromMobileApp += o => dispatcher.Post(() => OnCompleted(o, null));
            _receiver.ReceiveCompleted += o => dispatcher.Post(() => OnCompleted(null, o));
            _receiver.StatusChanged += s => dispatcher.Post(() => SetStatus(s));
            _receiver.ConnectedMobileChanged += (name, mac) => dispatcher.Post(() => HandleMobileConnected(name, mac));
        }

        // The beacon starts only if BuildQrCode finds an address; the discovery server and probe
        // loop start either way.
        BuildQrCode();
        _receiver.StartDiscoveryServer();
        StartProbeLoop();
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _receiver.StopBeacon();
        _probeGeneration++;
        _httpClient.Dispose();
    }

    private void BuildQrCode()
    {
        var wifi = LocalNetworkHelper.GetWifiAddresses();
        // The preference order is Wi-Fi IPv4, then Wi-Fi IPv6, then any local address; with none,
        // only a warning is shown and no beacon or QR image is made.
        var ip = wifi.IpV4 ?? wifi.IpV6 ?? LocalNetworkHelper.GetLocalIpAddress();

        if (ip is null)
        {
            StatusText.Text = "WiFi 接続を確認してください";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(210, 120, 38));
            return;
        }

        _receiver.StartBeacon(ip);

        var mac = LocalNetworkHelper.GetMacAddress();
        // When the MAC is unknown, the "mac" field becomes an empty string rather than being left
        // out.
        var json = $"{{\"app\":\"{AppIdentity.Name}\",\"ip\":\"{ip}\",\"port\":{NetworkConstants.DefaultPort},\"mac\":\"{mac ?? ""}\"}}";

        using var generator = new QRCodeGenerator();
        using var qrData = generator.CreateQrCode(json, QRCodeGenerator.ECCLevel.M);
        // Flattens the module matrix row by row into one byte per module: dark modules become 0
        // (black) and light ones 255 (white).
        var qrBytes = new byte[qrData.ModuleMatrix.Count * qrData.ModuleMatrix.Count];
        for (int row = 0; row < qrData.ModuleMatrix.Count; row++)
            for (int col = 0; col < qrData.ModuleMatrix.Count; col++)
                qrBytes[row * qrData.ModuleMatrix.Count + col] = qrData.ModuleMatrix[row][col] ? (byte)0 : (byte)255;

        // Integer scaling keeps modules as whole pixel blocks within 512 px: a 29-module matrix
        // gives modSize 17 and imgSize 493.
        int modSize = 512 / qrData.ModuleMatrix.Count;
        int imgSize = qrData.ModuleMatrix.Count * modSize;
        var pixels = new byte[imgSize * imgSize * 4];
        for (int y = 0; y < imgSize; y++)
        {
            for (int x = 0; x < imgSize; x++)
            {
                int idx = (y * imgSize + x) * 4;
                // Integer division maps a pixel to its module; with modSize 17, pixel (x 40, y 35)
                // reads module row 2, column 2.
                byte px = qrBytes[(y / modSize) * qrData.ModuleMatrix.Count + x / modSize];
                pixels[idx + 0] = px;
                pixels[idx + 1] = px;
                pixels[idx + 2] = px;
                pixels[idx + 3] = 255;
            }
        }

        var info = new SKImageInfo(imgSize, imgSize, SKColorType.Rgba8888);
        using var skBitmap = new SKBitmap(info);
        Marshal.Copy(pixels, 0, skBitmap.GetPixels(), pixels.Length);
        using var stream = new System.IO.MemoryStream();
        skBitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        // Rewinds the stream so the Avalonia Bitmap decodes the PNG from its first byte.
        stream.Position = 0;
        QrCodeImage.Source = new global::Avalonia.Media.Imaging.Bitmap(stream);
    }

    /// <summary>
    /// The first probe comes after 1.5 seconds, then one every 5 seconds while the control stays
    /// visible and attached.
    /// </summary>
    private async void StartProbeLoop()
    {
        var generation = ++_probeGeneration;
        await Task.Delay(1500);
        await ProbeConnection();

        while (IsVisible && generation == _probeGeneration)
        {
            await Task.Delay(5000);
            await ProbeConnection();
        }
    }

    private async Task ProbeConnection()
    {
        var connected = _lastSeenMacAddress is not null
            ? await TryProbeAsync(_lastSeenMacAddress)
            : await TryProbeViaArpAsync();
        ConnectionStatusText.Text = connected ? "接続中" : "未接続";
        ConnectionStatusText.Foreground = connected
            ? new SolidColorBrush(Color.FromRgb(100, 190, 130))
            : new SolidColorBrush(Color.FromRgb(210, 120, 38));
    }

    private async Task<bool> TryProbeAsync(string mac)
    {
        // If the MAC has no IP mapping, the result is not connected and no request is sent.
        var ip = LocalNetworkHelper.ResolveMacToIp(mac);
        if (ip is null) return false;
        try
        {
            var response = await _httpClient.GetAsync($"http://{ip}:{NetworkConstants.DefaultPort}/ping");
            // Any HTTP response, whatever its status, counts as reachable and hands the IP to the
            // receiver; any exception, the timeout included, means false.
            _receiver.SetMdnsResolvedIp(ip);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> TryProbeViaArpAsync()
    {
        var localIp = LocalNetworkHelper.GetLocalIpAddress();
        if (localIp is null) return false;

        var dotIndex = localIp.LastIndexOf('.');
        var prefix = localIp[..dotIndex];

        var tasks = new List<Task<string?>>();
        for (int host = 1; host <= 254; host++)
        {
            var candidate = $"{prefix}.{host}";
            if (candidate == localIp) continue;
            var probeIp = candidate;
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    var response = await _httpClient.GetAsync($"http://{probeIp}:{NetworkConstants.DefaultPort}/ping");
                    return probeIp;
                }
                catch
                {
                    return null;
                }
            }));
        }

        var results = await Task.WhenAll(tasks);
        // Reports only whether some host answered; which host answered is not kept.
        return results.Any(r => r is not null);
    }

    private void OnCompleted(string? fileName, string? errorMessage)
    {
        // For a received file, the name is not shown, only a fixed message; an error message
        // replaces it when one is given.
        StatusText.Text = errorMessage ?? "ファイルを受信しました";
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(203, 125, 0));
    }

    private void SetStatus(string status)
    {
        StatusText.Text = status;
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(203, 125, 0));
    }

    private void HandleMobileConnected(string name, string mac)
    {
        // Saving the MAC makes later probes target this phone, and the status shows connected at
        // once without waiting for a probe.
        _lastSeenMacAddress = mac;
        ConnectionStatusText.Text = "接続中";
        ConnectionStatusText.Foreground = new SolidColorBrush(Color.FromRgb(100, 190, 130));
        DeviceNameText.Text = name;
    }
}
