/*
 * Binds a UDP port and raises an event for every datagram received, without reading the payload.
 * InitAsync binds the socket and starts a background receive loop that it does not await. Shutdown
 * cancels the loop and closes the socket. Dispose cancels, then disposes both the client and the
 * token source.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    public sealed class UdpPacketWaiter : IDisposable
    {
        /// <summary>
        /// Carries no sender or payload, only the fact that a datagram arrived.
        /// </summary>
        public event EventHandler<EventArgs> UDPPacketReceived;

        private UdpClient client;

        private CancellationTokenSource tokensource;

        private readonly IPAddress binding;
        private readonly int port;

        public UdpPacketWaiter(IPAddress binding, int Port)
        {
            this.binding = binding;
            port = Port;
        }

        /// <summary>
        /// Returns false when the bind fails. It has no await, so it completes synchronously.
        /// </summary>
        public async Task<bool> InitAsync()
        {
            try
            {
                client = new UdpClient
                {
                    ExclusiveAddressUse = false
                };

                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                client.Client.Bind(new IPEndPoint(binding, port));
                tokensource = new CancellationTokenSource();

                _ = WaitForPackets(tokensource.Token);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cancelling first lets the pending receive end with OperationCanceledException before
        /// Close disposes the socket.
        /// </summary>
        public void Shutdown()
        {
            tokensource?.Cancel();
            client?.Close();
        }

        private async Task WaitForPackets(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The payload is discarded. Only arrival matters here.
                    _ = await client.ReceiveAsync(token);

                    UDPPacketReceived?.Invoke(this, EventArgs.Empty);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // The socket is gone, so no further receive can succeed.
                    break;
                }
                catch
                {
                    // Ignore any exceptions and keep the loop going.
                }
            }
        }

        public void Dispose()
        {
            // Cancelled first, so the receive loop ends instead of failing on the disposed socket.
            tokensource?.Cancel();
            client?.Dispose();
            tokensource?.Dispose();
            tokensource = null;
        }
    }
}
