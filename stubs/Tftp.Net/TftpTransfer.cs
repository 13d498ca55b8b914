// Stand-in for the Tftp.Net library, which NuGet doesn't serve here: written from the calls in
// src/WPXEServer/TftpServer.cs, with only the members that it uses.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tftp.Net
{
    public interface ITftpTransfer : IDisposable
    {
        string Filename { get; }

        event Action<ITftpTransfer>? OnFinished;
        event Action<ITftpTransfer, TftpTransferError>? OnError;

        void Start(Stream data);
        void Cancel(TftpErrorPacket reason);
    }

    /// <summary>
    /// One read transfer in octet mode: the stream goes out in 512-byte DATA blocks from a port of the
    /// transfer's own, each resent until the client acknowledges it or the tries run out.
    /// </summary>
    internal sealed class TftpTransfer : ITftpTransfer
    {
        /// <summary>
        /// Fixed here. In Tftp.Net, each transfer has a settable BlockSize and the blksize option
        /// can change it. This stub never reads request options, so every transfer uses 512-byte
        /// blocks.
        /// </summary>
        private const int BlockSize = 512;
        /// <summary>
        /// Tftp.Net exposes RetryCount and RetryTimeout as settable properties on each transfer. In
        /// this stub they are fixed at five tries and three seconds.
        /// </summary>
        private const int MaxTries = 5;
        private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(3);

        private readonly UdpClient _socket;
        private readonly IPEndPoint _client;
        private readonly CancellationTokenSource _stop = new();

        public string Filename { get; }

        public event Action<ITftpTransfer>? OnFinished;
        public event Action<ITftpTransfer, TftpTransferError>? OnError;

        public TftpTransfer(string filename, IPAddress localAddress, IPEndPoint client)
        {
            Filename = filename;
            _client = client;
            _socket = new UdpClient(new IPEndPoint(localAddress, 0));
        }

        public void Start(Stream data)
        {
            _ = SendAsync(data);
        }

        private async Task SendAsync(Stream data)
        {
            var packet = new byte[4 + BlockSize];
            packet[1] = TftpOpcode.Data;
            ushort block = 0;
            int length;
            try
            {
                do
                {
                    block++;
                    length = await data.ReadAtLeastAsync(packet.AsMemory(4), BlockSize, throwOnEndOfStream: false, _stop.Token);
                    packet[2] = (byte)(block >> 8);
                    packet[3] = (byte)block;
                    if (!await SendBlockAsync(packet.AsMemory(0, 4 + length), block))
                    {
                        return;
                    }
                }
                while (length == BlockSize);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new TftpTransferError($"Transfer of '{Filename}' to {_client} failed: {ex.Message}"));
                return;
            }

            OnFinished?.Invoke(this);
        }

        private async Task<bool> SendBlockAsync(ReadOnlyMemory<byte> packet, ushort block)
        {
            for (var attempt = 0; attempt < MaxTries; attempt++)
            {
                await _socket.SendAsync(packet, _client, _stop.Token);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(AckTimeout);
                try
                {
                    while (true)
                    {
                        var received = await _socket.ReceiveAsync(timeout.Token);
                        var answer = received.Buffer;
                        if (!received.RemoteEndPoint.Equals(_client) || answer.Length < 4 || answer[0] != 0)
                        {
                            continue;
                        }

                        var number = (ushort)((answer[2] << 8) | answer[3]);
                        if (answer[1] == TftpOpcode.Ack && number == block)
                        {
                            return true;
                        }
                        if (answer[1] == TftpOpcode.Error)
                        {
                            var message = Encoding.ASCII.GetString(answer, 4, answer.Length - 4).TrimEnd('\0');
                            OnError?.Invoke(this, new TftpTransferError($"Client {_client} sent error {number}: {message}"));
                            return false;
                        }
                    }
                }
                catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
                {
                    // No acknowledgement in time: send the block again.
                }
            }

            OnError?.Invoke(this, new TftpTransferError($"No acknowledgement from {_client} for block {block} of '{Filename}' after {MaxTries} tries"));
            return false;
        }

        public void Cancel(TftpErrorPacket reason)
        {
            _stop.Cancel();
            _socket.Send(reason.ToBytes(), _client);
        }

        public void Dispose()
        {
            _stop.Cancel();
            _socket.Dispose();
        }
    }
}
