/*
 * Snapshot of network checks; HasActiveVpn is true whenever any VPN adapter is listed.
 */
namespace PhotoCleaner.Desktop.Services;

public sealed class NetworkHealthStatus
{
    public bool AllConnectedNetworksPublic { get; init; }

    public IReadOnlyList<string> VpnAdapters { get; init; } = Array.Empty<string>();

    public bool HasActiveVpn => VpnAdapters.Count > 0;
}
