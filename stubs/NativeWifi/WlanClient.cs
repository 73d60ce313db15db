// Stand-in for the Managed Wifi API (namespace NativeWifi, over Windows' WLAN API), which no
// registry serves: only the members Spicall calls. The connected network's SSID is the
// environment variable WLAN_SSID; without it there is no WLAN service and the client throws.
using System;
using System.Text;

namespace NativeWifi
{
    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            Connected
        }

        [Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            IncludeAllManualHiddenProfiles = 1
        }

        [Flags]
        public enum WlanAvailableNetworkFlags
        {
            Connected = 1
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
            public WlanAvailableNetworkFlags flags;
        }
    }

    public class WlanClient
    {
        public WlanClient()
        {
            if (Environment.GetEnvironmentVariable("WLAN_SSID") == null)
            {
                throw new InvalidOperationException("No WLAN service (WLAN_SSID is not set).");
            }
            Interfaces = new[] { new WlanInterface() };
        }

        public WlanInterface[] Interfaces { get; }

        public class WlanInterface
        {
            public Wlan.WlanInterfaceState InterfaceState
            {
                get { return Wlan.WlanInterfaceState.Connected; }
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                byte[] ssid = Encoding.ASCII.GetBytes(Environment.GetEnvironmentVariable("WLAN_SSID"));
                Wlan.WlanAvailableNetwork network = new Wlan.WlanAvailableNetwork();
                network.dot11Ssid.SSID = ssid;
                network.dot11Ssid.SSIDLength = (uint)ssid.Length;
                network.flags = Wlan.WlanAvailableNetworkFlags.Connected;
                return new[] { network };
            }
        }
    }
}
