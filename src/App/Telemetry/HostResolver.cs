/*
 * Resolves a host name through DNS and returns its first IPv4 address. On failure it returns null,
 * and errorMessage says which step failed: the lookup threw, there was no host entry, the address
 * list was missing or empty, or it held no IPv4 address. The debug flag only adds log lines.
 */
using System.Linq;
using System.Net;
using static App.Telemetry.Log;

namespace App.Telemetry {
	public static class HostResolver {
       public static IPAddress ResolveIPv4(string host, out string errorMessage, bool debug = false) {
            if (debug) {
                LogDebug($"Getting host entry for: {host}");
            }

            IPHostEntry ipHostInfo;
            try {
                // Lookup errors such as an unknown host are thrown here and turned into
                // errorMessage instead of propagating to the caller.
                ipHostInfo = Dns.GetHostEntry(host);
            } catch (System.Exception exception) {
                LogException(exception, null);

                errorMessage = $"Could not resolve host: {exception.Message}";
                return null;
            }

            if (ipHostInfo == null) {
                LogError("No ipHostInfo.");

                errorMessage = "No host info.";
                return null;
            }

            if (ipHostInfo.AddressList == null) {
                LogError("No AddressList.");

                errorMessage = "No host addresses.";
                return null;
            }

            if (ipHostInfo.AddressList.Length == 0) {
                LogError("Empty AddressList.");

                errorMessage = "Empty host addresses.";
                return null;
            }

            // Only InterNetwork (IPv4) entries are kept, in the order DNS returned them, so a host
            // that has only IPv6 addresses fails below.
            var addressList = ipHostInfo
                    .AddressList
                    .Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .ToList();
            if (CollectionUtil.IsNullOrEmpty(addressList)) {
                LogError("No IPV4 addresses found.");

                errorMessage = "No IPV4 host address.";
                if (debug) {
                    LogDebug("Found address(es):" );
                    foreach (IPAddress ipAddress in ipHostInfo.AddressList) {
                        LogDebug($"   {ipAddress}" );
                    }
                }

                return null;
            }

            // With several IPv4 addresses the first in DNS order is returned after a warning, so
            // callers get the same address as long as DNS keeps its order.
            if (addressList.Count > 1) {
                LogWarning("Multiple IPV4 addresses found. Using first one.");

                if (debug) {
                    LogDebug("IPV4 addresses:" );
                    foreach (IPAddress ipAddress in addressList) {
                        LogDebug($"   {ipAddress}" );
                    }
                }
            }

            if (debug) {
                LogDebug($"Got IP address: {addressList[0]}");
            }

            // errorMessage is null exactly when an address is returned, so callers can test either
            // one.
            errorMessage = null;
            return addressList[0];
        }
    }
}
