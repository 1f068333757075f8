/*
 * Adds a socket extension that reports whether the connection is still alive.
 */
using System.Net.Sockets;

namespace QuikSharp
{
    public static class NetworkUtils
    {
        public static bool IsConnectedNow(this Socket s)
        {
            bool blockingState = s.Poll(1000, SelectMode.SelectRead);
            bool inputState = (s.Available == 0);
            // Poll waits up to 1000 microseconds. A readable socket with no bytes available means
            // the peer closed, so that case, or Connected being false, returns false.
            if ((blockingState && inputState) || !s.Connected)
                return false;
            return true;
        }
    }
}
