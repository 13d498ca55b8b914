// Stand-in for the Tftp.Net library, which NuGet doesn't serve here: written from the calls in
// src/WPXEServer/TftpServer.cs, with only the members that it uses.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tftp.Net
{
    /// <summary>
    /// Listens for TFTP read requests (RFC 1350) and hands each one on as a transfer with a port of its own.
    /// </summary>
    public class TftpServer : IDisposable
    {
        private readonly UdpClient _socket;
        private readonly CancellationTokenSource _stop = new();

        public event Action<ITftpTransfer, EndPoint>? OnReadRequest;
        public event Action<TftpTransferError>? OnError;

        public TftpServer(IPEndPoint localAddress)
        {
            _socket = new UdpClient(localAddress);
        }

        public void Start()
        {
            _ = ListenAsync();
        }

        private async Task ListenAsync()
        {
            var localAddress = ((IPEndPoint)_socket.Client.LocalEndPoint!).Address;
            while (!_stop.IsCancellationRequested)
            {
                UdpReceiveResult received;
                try
                {
                    received = await _socket.ReceiveAsync(_stop.Token);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    OnError?.Invoke(new TftpTransferError($"Receive failed: {ex.Message}"));
                    continue;
                }

                var packet = received.Buffer;
                // A read request is the opcode, then the file name and the mode, each ending in a zero byte;
                // options after the mode are ignored.
                var nameEnd = packet.Length < 4 ? -1 : Array.IndexOf(packet, (byte)0, 2);
                if (nameEnd < 0 || packet[0] != 0 || packet[1] != TftpOpcode.ReadRequest
                    || Array.IndexOf(packet, (byte)0, nameEnd + 1) < 0)
                {
                    OnError?.Invoke(new TftpTransferError($"Unexpected packet of {packet.Length} bytes from {received.RemoteEndPoint}, not a read request"));
                    continue;
                }

                var filename = Encoding.ASCII.GetString(packet, 2, nameEnd - 2);
                try
                {
                    OnReadRequest?.Invoke(new TftpTransfer(filename, localAddress, received.RemoteEndPoint), received.RemoteEndPoint);
                }
                catch (Exception ex)
                {
                    OnError?.Invoke(new TftpTransferError($"Read request for '{filename}' from {received.RemoteEndPoint} failed: {ex.Message}"));
                }
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _socket.Dispose();
        }
    }
}
