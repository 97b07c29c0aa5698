/*
 * Carries a remote endpoint and a message; handlers may overwrite Message to pass a reply back to
 * the raiser.
 */
using System;

namespace MultiLaunch
{
    public class LauncherEventArgs : EventArgs
    {
        public LauncherEventArgs(string remoteEndPoint, string message)
        {
            RemoteEndPoint = remoteEndPoint;
            Message = message;
        }

        public string RemoteEndPoint { get; }

        public string Message { get; set; }
    }
}
