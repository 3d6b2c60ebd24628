using System;
using System.Net;

namespace RCONPlugin
{
    /// <summary>
    /// Server side of the console protocol. Connections are checked with AuthProvider when it is
    /// set, otherwise against Password.
    /// </summary>
    public interface IRconServer
    {
        /// <summary>
        /// Provides authentication for connections
        /// </summary>
        IRconAuthProvider AuthProvider { get; set; }

        /// <summary>
        /// The IP of the interface to bind to
        /// </summary>
        IPAddress IPBinding { get; set; }

        /// <summary>
        /// The password required to connect, ignored if AuthProvider is not null
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// The port number to listen on
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Session events use argument types nested in SourceRconServer. Packet events carry
        /// SourceRconPacket rather than IRconPacket.
        /// </summary>
        event EventHandler<SourceRconServer.SessionEventArgs> AuthenticationFailure;
        event EventHandler<SourceRconServer.SessionEventArgs> AuthenticationSuccess;
        event EventHandler<SourceRconServer.CommandExecEventArgs> CommandExecuted;
        event EventHandler<SourceRconPacket> DataReceived;
        event EventHandler<SourceRconPacket> RConDataReceived;
        void Start();
        void Stop();
    }
}
