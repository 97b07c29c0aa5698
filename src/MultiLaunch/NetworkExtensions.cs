/*
 * A socket counts as disconnected when it polls readable with no bytes available, which signals a
 * closed peer, or when checking throws.
 */
using System.Net.Sockets;

namespace MultiLaunch
{
    public static class NetworkExtensions
    {
        public static bool IsConnected(this TcpClient tcpClient)
        {
            try
            {
                return !(tcpClient.Client.Poll(0, SelectMode.SelectRead) && tcpClient.Client.Available == 0);
            }
            catch
            {
                return false;
            }
        }
    }
}
