using ModuleShared;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public interface IRconClient : IDisposable
    {

        /// <summary>
        /// The actual method that connects to the remote host.
        /// </summary>
        Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "");

        /// <summary>
        /// A check to see if the current session is still connected
        /// </summary>
        bool Connected { get; }
        /// <summary>
        /// True once a connection attempt has fully succeeded. WebRconClient clears it on each new
        /// Connect and on Disconnect.
        /// </summary>
        bool StartupCheck { get; }
        /// <summary>
        /// This sends the disconnect command
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Log in the client
        /// </summary>
        Task<bool> Login();

        /// <summary>
        /// WebRconClient raises this for every incoming message that parses. Its connect, send and
        /// disconnect failures are logged rather than thrown.
        /// </summary>
        event EventHandler<EventArgs<IRconPacket>> RConDataReceived;
        event EventHandler<EventArgs> RConDisconnected;

        /// <summary>
        /// Sends a message (without appending \r\n - you must make sure to do so)
        /// </summary>
        /// <param name="Message">your message</param>
        Task SendMessage(string Message);
    }

    public interface IRconPacket
    {
        string Body { get; set; }
        byte[] GetBytes();
    }
}
