using System;

namespace MClient
{
    /// <summary>
    /// Delegate types for the events raised by SocketClient.
    /// </summary>
    public class ConnectionEvents
    {
        // Delegates that are exposed to a client. It is used to receive the information that
        // a particular event has happened. Note that whenever we receive some data from
        // sender, we assume that is an actual message.
        public delegate void OnConnected();
        public delegate void OnDisconnected();
        public delegate void OnMessageReceived(String msg);
        public delegate void OnStatusChanged(String status);
    }
}
