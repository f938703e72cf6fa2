// Stand-in for the Xamarin connectivity plugin (Plugin.Connectivity.CrossConnectivity): the device's
// network state is this machine's (a network interface that is up), and a host is reachable when a
// TCP connection to it opens within the time allowed.
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Plugin.Connectivity.Abstractions
{
    public partial interface IConnectivity
    {
        bool IsConnected { get; }
        Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000);
    }
}

namespace Plugin.Connectivity
{
    public static partial class CrossConnectivity
    {
        private static readonly Abstractions.IConnectivity current = new DeviceConnectivity();

        public static Abstractions.IConnectivity Current { get { return current; } }

        private sealed class DeviceConnectivity : Abstractions.IConnectivity
        {
            public bool IsConnected
            {
                get
                {
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // A loopback interface that is up counts too, so this can read as
                        // connected with no outside network. The plugin asks Android's
                        // connectivity service instead.
                        if (nic.OperationalStatus == OperationalStatus.Up || nic.OperationalStatus == OperationalStatus.Unknown)
                            return true;
                    }
                    return false;
                }
            }

            public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
            {
                if (string.IsNullOrEmpty(host))
                    throw new ArgumentNullException(nameof(host));
                if (!IsConnected)
                    return false;
                using (var client = new TcpClient())
                {
                    try
                    {
                        var connect = client.ConnectAsync(host, port);
                        var done = await Task.WhenAny(connect, Task.Delay(msTimeout)).ConfigureAwait(false);
                        if (done != connect)
                            return false;
                        await connect.ConfigureAwait(false);
                        return client.Connected;
                    }
                    catch (SocketException)
                    {
                        return false;
                    }
                }
            }
        }
    }
}
