/*
 * Stand-in for Xamarin.Essentials.Connectivity. The network is the stand-in device's setting
 * DEVICE_NETWORK (wifi, cellular or none; wifi when unset); the phone's "network" command changes
 * it through SetNetwork, which raises ConnectivityChanged as Android's broadcast would.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4
    }

    public enum ConnectionProfile
    {
        Unknown = 0,
        Bluetooth = 1,
        Cellular = 2,
        Ethernet = 3,
        WiFi = 4
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        public NetworkAccess NetworkAccess { get; }

        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }

    public static class Connectivity
    {
        static string network;

        static string Network => network ?? (network = (Environment.GetEnvironmentVariable("DEVICE_NETWORK") ?? "wifi").ToLowerInvariant());

        /// <summary>
        /// Never Unknown, Local or ConstrainedInternet here, unlike Xamarin.Essentials on a real
        /// device.
        /// </summary>
        public static NetworkAccess NetworkAccess => Network == "none" ? NetworkAccess.None : NetworkAccess.Internet;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles
        {
            get
            {
                if (Network == "wifi")
                    yield return ConnectionProfile.WiFi;
                else if (Network == "cellular")
                    yield return ConnectionProfile.Cellular;
            }
        }

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void SetNetwork(string value)
        {
            if (value != "wifi" && value != "cellular" && value != "none")
                throw new ArgumentException("network is wifi, cellular or none", nameof(value));
            network = value;
            // Raised on every call, even when the network is unchanged; Xamarin.Essentials raises
            // it only when access or profiles change.
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
        }
    }
}
