/*
 * Reports whether a socket still appears connected: one that polls readable yet has zero bytes
 * available counts as closed, and any exception yields false.
 */
using System.Net.Sockets;

namespace CordovaApp.Windows.SocketExtensions
{
    public static class SocketConnectedExtension
    {
        public static bool IsSocketConnected(Socket TheSocket)
        {
            bool retVal = false;

            try
            {
                retVal = !(TheSocket.Poll(1, SelectMode.SelectRead) && TheSocket.Available == 0);
            }
            catch
            {
                retVal = false;
            }

            return retVal;
        }
    }
}
