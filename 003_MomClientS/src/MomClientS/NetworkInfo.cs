/*
 * Picks one active, non-loopback network adapter with a 6-byte hardware address, preferring Wi-Fi
 * adapters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MomClientS
{
    public class NetworkInfo
    {
        public static NetworkInterface getNetworkMacAddr()
        {
            // The 6-byte length filter lets MOSetting index the address bytes 0 to 5 directly.
            IEnumerable<NetworkInterface> myNic = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up
                && (x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                && (x.GetPhysicalAddress().GetAddressBytes().Length == 6));
            if (myNic == null || myNic.Any() == false)
                return null;

            Func<NetworkInterface, bool> isWlan = x => x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            Func<NetworkInterface, long> order = x => x.GetIPv4Statistics().BytesReceived;

            // With no Wi-Fi adapter, the adapter that has received the most IPv4 bytes wins;
            // otherwise the busiest Wi-Fi adapter wins.
            if (myNic.Any(x => isWlan(x)) == false)
                return myNic.OrderByDescending(order).First();
            return myNic.Where(isWlan).OrderByDescending(order).First();
        }

    }

}
