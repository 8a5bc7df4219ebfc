using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace PhotoCleaner.Desktop.Services;

public class NetworkHealthService(ILogger<NetworkHealthService> logger) : INetworkHealthService
{
    private static readonly Guid FwPolicy2Clsid = new("E2B3C97F-6AE1-41AC-817A-F6F92166D7DD");

    private static readonly string[] VpnKeywords =
    [
        "vpn", "wireguard", "wintun", "openvpn", "tap-windows", "tap adapter", "tun adapter",
        "tailscale", "nordlynx", "nordvpn", "cisco", "forti", "globalprotect", "zscaler",
        "checkpoint", "pulse secure", "juniper", "sangfor", "zerotier", "softether",
        "expressvpn", "surfshark", "mullvad", "proton", "private internet access", "vpnkit"
    ];

    private static readonly string[] IgnoredKeywords =
    [
        "virtualbox", "vmware", "hyper-v", "vethernet", "wsl", "docker", "loopback", "bluetooth"
    ];

    // These NDIS filter/scheduler sub-pseudo-adapters carry VPN-vendor keywords
    // in their description (e.g. “… on Parallels Wi-Fi Adapter”) but expose no IP
    // configuration, so actually filtering tunnel traffic is the real parent
    // adapter’s job. Skip them; the parent still surfaces as a genuine candidate
    // when it really is carrying a tunnel.
    private static readonly string[] FilterPseudoAdapterKeywords =
    [
        "wfp", "lightweight filter", "packet scheduler", "mac layer"
    ];

    // Firewall profile types bit flags (Domain = 1, Private = 2, Public = 4).
    private const int TrustedProfileTypes = 3;
    private const int PublicProfileType = 4;

    public NetworkHealthStatus CheckHealth() =>
        new()
        {
            AllConnectedNetworksPublic = GetAllConnectedNetworksPublic(),
            VpnAdapters = GetActiveVpnAdapters()
        };

    private static List<string> GetActiveVpnAdapters()
    {
        var adapters = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                var description = (nic.Name + " " + nic.Description).ToLowerInvariant();

                if (IgnoredKeywords.Any(k => description.Contains(k)))
                {
                    continue;
                }

                // WFP / packet-scheduler / MAC-layer NDIS filter pseudo-adapters are
                // not tunnels in their own right — ignore them outright.
                if (FilterPseudoAdapterKeywords.Any(k => description.Contains(k)))
                {
                    continue;
                }

                // Real adapters carry at least one IP address; NDIS filter
                // pseudo-adapters (WFP, packet scheduler, MAC layer, …) are
                // operationally up yet never get IP configuration. Requiring one
                // drops those false positives.
                if (!HasIpAddress(nic))
                {
                    continue;
                }

                // A dedicated VPN/tunnel vendor adapter.
                var isVendorVpn = VpnKeywords.Any(k => description.Contains(k));

                // A modern dial-up / VPN connection (WAN Miniport) — e.g.
                // “WAN Miniport (IP)” is the SSTP/L2TP/IKEv2/PPTP tunnel a Windows
                // VPN client creates. Only counted when it carries a gateway (a
                // genuinely routed tunnel); bare link-local dial-up placeholders
                // with no gateway are not a live VPN.
                var isWanMiniportVpn = nic.NetworkInterfaceType == NetworkInterfaceType.Ppp &&
                                       description.Contains("wan miniport") &&
                                       !description.Contains("pppoe") &&
                                       HasGateway(nic);

                if (isVendorVpn || isWanMiniportVpn)
                {
                    adapters.Add(string.IsNullOrWhiteSpace(nic.Description) ? nic.Name : nic.Description);
                }
            }
        }
        catch (Exception)
        {
            // Ignore detection failures and keep what was found so far.
        }

        // Drop duplicates, keeping the original order.
        return adapters.Distinct().ToList();
    }

    private static bool HasIpAddress(NetworkInterface nic)
    {
        try
        {
            return nic.GetIPProperties().UnicastAddresses.Count > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool HasGateway(NetworkInterface nic)
    {
        try
        {
            return nic.GetIPProperties().GatewayAddresses.Count > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool GetAllConnectedNetworksPublic()
    {
        try
        {
            var type = Type.GetTypeFromCLSID(FwPolicy2Clsid);
            if (type is null)
            {
                return false;
            }

            dynamic firewallPolicy = Activator.CreateInstance(type)!;
            var profileTypesMask = (int)firewallPolicy.CurrentProfileTypes;

            // Public-only when Public bit is set and no trusted bits are.
            return (profileTypesMask & TrustedProfileTypes) == 0 &&
                   (profileTypesMask & PublicProfileType) != 0;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not inspect firewall profile types");
            return false;
        }
    }
}
