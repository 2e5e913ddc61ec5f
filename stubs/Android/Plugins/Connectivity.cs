// Stand-in for Xam.Plugin.Connectivity (not served by the registry): raises its events when the device's network changes.
using System;

namespace Plugin.Connectivity.Abstractions
{
    public enum ConnectionType { WiFi, Cellular, Other }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public class ConnectivityTypeChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
        public ConnectionType[] ConnectionTypes { get; set; }
    }
}

namespace Plugin.Connectivity
{
    using Plugin.Connectivity.Abstractions;

    public class CrossConnectivity
    {
        public static CrossConnectivity Current { get; private set; } = new CrossConnectivity();

        public bool IsConnected { get; private set; } = true;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
        public event EventHandler<ConnectivityTypeChangedEventArgs> ConnectivityTypeChanged;

        internal static void Reset() => Current = new CrossConnectivity();

        /// <summary>The device's way in: its network changed.</summary>
        public void RaiseNetworkChanged()
        {
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = IsConnected });
            // Every call reports Wi-Fi, and IsConnected, which stays true here, unlike the plugin,
            // which reports the phone's actual network.
            ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs
            {
                IsConnected = IsConnected,
                ConnectionTypes = new[] { ConnectionType.WiFi }
            });
        }
    }
}
