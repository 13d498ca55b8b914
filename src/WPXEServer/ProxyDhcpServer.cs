/*
 * Answers PXE boot requests as a proxy DHCP responder that supplies only boot server and boot file
 * details, never client addresses. Two UDP sockets, one on port 67 and one on 4011, each feed
 * received datagrams into one shared unbounded channel. A single consumer reads that channel and
 * handles packets strictly one at a time. Each packet is checked to be a BOOTREQUEST carrying DHCP
 * type DISCOVER or REQUEST from a PXE or legacy iPXE client. A boot file is then chosen by client
 * architecture and client type, and a broadcast OFFER or a unicast ACK is built with the options
 * the client asked for. ServerIP and HttpPort are read once in the constructor, while the boot
 * file flags are re-read from options for each packet.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Options;
using WPXEServer.Models;
using Microsoft.Extensions.Logging;

namespace WPXEServer
{
    /// <summary>
    /// ProxyDHCP Server to handle PXE boot requests without a full DHCP authority.
    /// </summary>
    public sealed class ProxyDhcpServer : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IOptionsMonitor<ServerSettings> _options;
        private readonly UdpClient _udpClient67;
        private readonly UdpClient _udpClient4011;

        /// <summary>
        /// Boot file bytes for legacy clients: plain PXE firmware gets this file, while iPXE
        /// firmware gets the HTTP script URL built in the constructor.
        /// </summary>
        private readonly byte[] _bootLegacy = Encoding.ASCII.GetBytes("undionly.kpxe");
        private readonly byte[] _autoexec;

        /// <summary>
        /// The server IP is kept in two forms: four raw bytes for the siaddr field and option 54,
        /// and ASCII text for option 66.
        /// </summary>
        private readonly byte[] _serverIpByte;
        private readonly byte[] _serverIpAscii;

        private const string LightEfi = "snponly.efi";
        private const string FullEfi = "ipxe.efi";
        private const string PxeClientIdentifier = "PXEClient";
        private const string IpxeIdentifier = "iPXE";
        private const string LegacyArchIdentifier = "Legacy";
        private const string EfiArchIdentifier = "EFI";
        private const string DhcpDiscover = "DISCOVER";
        private const string DhcpRequest = "REQUEST";

        /// <summary>
        /// Both listeners write to this queue and ProcessPacketsAsync is its only reader. Each
        /// entry carries the sender, the raw datagram and the local port it arrived on. The port is
        /// used only in log output.
        /// </summary>
        private readonly Channel<(IPEndPoint RemoteEndPoint, byte[] Buffer, int Port)> _queue =
            Channel.CreateUnbounded<(IPEndPoint, byte[], int)>();

        public ProxyDhcpServer(
            IOptionsMonitor<ServerSettings> options,
            ILogger<ProxyDhcpServer> logger)
        {
            _options = options;
            _logger = logger;

            // These values are captured once, so later changes to ServerIP or HttpPort do not
            // reach this instance. An unparsable ServerIP throws here.
            var serverIpString = _options.CurrentValue.ServerIP;
            var httpPort = _options.CurrentValue.HttpPort;

            var ipAddress = IPAddress.Parse(serverIpString);
            _serverIpByte = ipAddress.GetAddressBytes();
            _serverIpAscii = Encoding.ASCII.GetBytes(serverIpString);

            _autoexec = Encoding.ASCII.GetBytes($"http://{serverIpString}:{httpPort}/iPXE/autoexec-legacy.ipxe");

            // Both ports are bound on all interfaces. If port 4011 cannot be bound, the port 67
            // socket is disposed before rethrowing, so a failed construction does not leave 67
            // held.
            _udpClient67 = new UdpClient(new IPEndPoint(IPAddress.Any, 67));
            try
            {
                _udpClient4011 = new UdpClient(new IPEndPoint(IPAddress.Any, 4011));
            }
            catch
            {
                _udpClient67.Dispose();
                throw;
            }
        }

        public async Task ListenDhcpAsync(CancellationToken stoppingToken)
        {
            // The consumer starts before the listeners so the queue is drained from the outset.
            // The method completes only after both listeners have stopped.
            var processTask = ProcessPacketsAsync(stoppingToken);
            var listen67 = ListenOnPortAsync(_udpClient67, 67, stoppingToken);
            var listen4011 = ListenOnPortAsync(_udpClient4011, 4011, stoppingToken);

            try
            {
                await Task.WhenAll(listen67, listen4011);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Completing the writer lets ReadAllAsync finish once the queue is empty. The
                // processor is then awaited, so no packet is still being handled when this method
                // returns.
                _queue.Writer.Complete();
                await processTask;
            }
        }

        private async Task ListenOnPortAsync(UdpClient client, int port, CancellationToken stoppingToken)
        {
            try
            {
                _logger.LogInformation("Listening on port {port} (UDP).", port);
                while (!stoppingToken.IsCancellationRequested)
                {
                    // A received datagram is only queued here, so parsing and sending never hold
                    // up the receive loop.
                    var result = await client.ReceiveAsync(stoppingToken);
                    await _queue.Writer.WriteAsync((result.RemoteEndPoint, result.Buffer, port), stoppingToken);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other error ends this listener's loop, while the other port keeps listening.
                _logger.LogError(ex, "Error listening on port {port} (UDP).", port);
            }
        }

        private async Task ProcessPacketsAsync(CancellationToken stoppingToken)
        {
            try
            {
                await foreach (var (remoteEndPoint, buffer, port) in _queue.Reader.ReadAllAsync(stoppingToken))
                {
                    // Op code 1 marks a BOOTREQUEST. Replies and empty datagrams are dropped.
                    if (buffer.Length == 0 || buffer[0] != 1)
                    {
                        _logger.LogDebug("Skipping non-BOOTREQUEST");
                        continue;
                    }

                    // Option 53 is the DHCP message type. FindOption guarantees the declared
                    // length fits inside the buffer, so a non-zero length makes the value byte at
                    // offset +2 readable.
                    var msgTypeOffset = FindOption(buffer, 53);
                    if (msgTypeOffset < 0 || buffer[msgTypeOffset + 1] == 0)
                    {
                        _logger.LogInformation("No DHCP Message Type found");
                        continue;
                    }

                    var msgType = buffer[msgTypeOffset + 2];
                    if (msgType != 1 && msgType != 3)
                    {
                        _logger.LogInformation("Skipping DHCP message type {type}", msgType);
                        continue;
                    }

                    var arch = GetClientArchitecture(buffer);
                    var isLegacy = arch == 0;
                    var isPxeClient = IsPxeClient(buffer);
                    var isIpxe = IsIpxeClient(buffer);

                    // A packet is handled only if it is a PXE client of any architecture or an
                    // iPXE client on legacy BIOS. Architecture code 0 counts as legacy. iPXE
                    // running on UEFI is ignored.
                    if (!isPxeClient && !isIpxe || (isIpxe && !isLegacy))
                    {
                        _logger.LogDebug("Non-PXE request, ignoring");
                        continue;
                    }

                    // The client hardware address starts at offset 28. Its first six bytes are
                    // formatted as hyphen-separated hex for log output.
                    var clientMac = BitConverter.ToString(buffer, 28, 6);
                    var archStr = isLegacy ? LegacyArchIdentifier : EfiArchIdentifier;
                    var clientStr = isIpxe ? "PXEClient (iPXE)" : PxeClientIdentifier;
                    var msgTypeStr = msgType == 1 ? DhcpDiscover : DhcpRequest;

                    _logger.LogInformation("MAC:{mac} -> {clientStr} detected ({archStr}, Type {msgType}) on Port {port}",
                        clientMac, clientStr, archStr, msgTypeStr, port);

                    // The null terminator flag is re-read from options for each packet, so a
                    // change to that setting applies from the next request.
                    var bootFile = GetBootFile(isLegacy, isIpxe);
                    var addNullTerminator = _options.CurrentValue.AddNullTerminatorToBootfile;

                    if (msgType == 1)
                    {
                        await SendProxyOfferAsync(buffer, clientMac, bootFile, addNullTerminator);
                    }
                    else if (msgType == 3)
                    {
                        await SendProxyAckAsync(buffer, clientMac, remoteEndPoint, bootFile, addNullTerminator);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing packets");
            }
        }

        private async Task SendProxyOfferAsync(byte[] request, string clientMac, byte[] bootFile, bool addNullTerminator)
        {
            try
            {
                var offer = BuildProxyOffer(request, bootFile, addNullTerminator);

                // The OFFER is sent from the port 67 socket to the limited broadcast address on
                // the DHCP client port.
                var destEp = new IPEndPoint(IPAddress.Broadcast, 68);
                await _udpClient67.SendAsync(offer, offer.Length, destEp);

                _logger.LogInformation("MAC:{mac} -> Proxy OFFER sent to broadcast:68", clientMac);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending Proxy OFFER");
            }
        }

        private async Task SendProxyAckAsync(byte[] request, string clientMac, IPEndPoint remoteEndPoint, byte[] bootFile, bool addNullTerminator)
        {
            try
            {
                var ack = BuildProxyAck(request, bootFile, addNullTerminator);

                // Send directly back to client's IP on the port it sent from
                var ipBytes = new byte[4];
                Array.Copy(request, 12, ipBytes, 0, 4);
                var clientAddress = new IPAddress(ipBytes);

                if (clientAddress.Equals(IPAddress.Any))
                {
                    return;
                }

                // The reply is sent from the port 4011 socket back to whatever source port the
                // request came from.
                var destEp = new IPEndPoint(clientAddress, remoteEndPoint.Port);
                await _udpClient4011.SendAsync(ack, ack.Length, destEp);

                _logger.LogInformation("MAC:{mac} -> Proxy ACK sent to {ip}:{port}", clientMac, clientAddress, remoteEndPoint.Port);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending Proxy ACK");
            }
        }

        private byte[] BuildProxyOffer(byte[] request, byte[] bootFile, bool addNullTerminator)
        {
            // The new buffer starts zeroed, so sname at 44 through 107 and any unwritten bytes
            // stay zero.
            var response = new byte[1024];

            response[0] = 2; // BOOTREPLY
            // This copies htype, hlen, hops, xid and secs. The flags field is then set to 0x8000,
            // asking for a broadcast reply, and ciaddr is cleared.
            Array.Copy(request, 1, response, 1, 9);
            response[10] = 0x80; // Broadcast
            response[11] = 0x00;
            Array.Clear(response, 12, 4);
            // This copies yiaddr and siaddr from the request. Siaddr is immediately overwritten
            // with this server's address, and giaddr is kept so relayed requests can be routed
            // back.
            Array.Copy(request, 16, response, 16, 8);
            Array.Copy(_serverIpByte, 0, response, 20, 4); // siaddr
            Array.Copy(request, 24, response, 24, 4); // giaddr
            Array.Copy(request, 28, response, 28, 16); // CHADDR

            // The 128-byte file field holds at most 127 name bytes. This keeps room for the
            // terminator written after them. For example, an 8-byte name gets its terminator at
            // offset 116.
            Array.Clear(response, 108, 128);
            var bytesToCopy = Math.Min(bootFile.Length, 127);
            Array.Copy(bootFile, 0, response, 108, bytesToCopy);
            response[108 + bytesToCopy] = 0x00; // NULL terminator

            // The DHCP magic cookie occupies offsets 236 to 239, and the options list starts right
            // after it.
            response[236] = 0x63;
            response[237] = 0x82;
            response[238] = 0x53;
            response[239] = 0x63;

            var idx = 240;

            // Options are written as code, length and value: message type OFFER, server
            // identifier, and vendor class "PXEClient", which is 9 bytes.
            response[idx++] = 53; response[idx++] = 1; response[idx++] = 2; // OFFER
            response[idx++] = 54; response[idx++] = 4;
            Array.Copy(_serverIpByte, 0, response, idx, 4); idx += 4;

            response[idx++] = 60; response[idx++] = 9;
            Array.Copy(Encoding.ASCII.GetBytes(PxeClientIdentifier), 0, response, idx, 9); idx += 9;

            // Options 66 and 67 are added only when the request's parameter list (option 55) asks
            // for them.
            var bootfileRequested = IsOptionRequested(request, 66);
            var bootFileNameRequested = IsOptionRequested(request, 67);

            if (bootfileRequested)
            {
                // When the flag is set, the length byte counts one extra zero byte appended after
                // the text.
                var nextServerLen = _serverIpAscii.Length + (addNullTerminator ? 1 : 0);
                response[idx++] = 66; response[idx++] = (byte)nextServerLen;
                Array.Copy(_serverIpAscii, 0, response, idx, _serverIpAscii.Length); idx += _serverIpAscii.Length;
                if (addNullTerminator) response[idx++] = 0x00;
            }

            if (bootFileNameRequested)
            {
                var bootFileLen = bootFile.Length + (addNullTerminator ? 1 : 0);
                response[idx++] = 67; response[idx++] = (byte)bootFileLen;
                Array.Copy(bootFile, 0, response, idx, bootFile.Length); idx += bootFile.Length;
                if (addNullTerminator) response[idx++] = 0x00;
            }

            response[idx++] = 255;
            // Replies are padded to at least 300 bytes. For example, with only option 67 for
            // "ipxe.efi" plus a terminator, the options run 3 + 6 + 11 + 11 bytes from 240. The
            // end marker then leaves idx at 272, so the reply is zero-padded to 300 bytes.
            if (idx < 300) Array.Clear(response, idx, (300 - idx));
            return response.Take(Math.Max(idx, 300)).ToArray();
        }

        private byte[] BuildProxyAck(byte[] request, byte[] bootFile, bool addNullTerminator)
        {
            // The header, file field and padding are laid out exactly as in BuildProxyOffer. Only
            // the message type value differs.
            var response = new byte[1024];

            response[0] = 2; // BOOTREPLY
            Array.Copy(request, 1, response, 1, 9);
            response[10] = 0x80; // Broadcast
            response[11] = 0x00;
            Array.Clear(response, 12, 4);
            Array.Copy(request, 16, response, 16, 8);
            Array.Copy(_serverIpByte, 0, response, 20, 4); // siaddr
            Array.Copy(request, 24, response, 24, 4); // giaddr
            Array.Copy(request, 28, response, 28, 16); // CHADDR

            Array.Clear(response, 108, 128);
            var bytesToCopy = Math.Min(bootFile.Length, 127);
            Array.Copy(bootFile, 0, response, 108, bytesToCopy);
            response[108 + bytesToCopy] = 0x00; // NULL terminator

            response[236] = 0x63;
            response[237] = 0x82;
            response[238] = 0x53;
            response[239] = 0x63;

            var idx = 240;

            // Message type 5 marks this reply as an ACK. The vendor class length is taken from the
            // encoded identifier rather than written as a constant.
            response[idx++] = 53; response[idx++] = 1; response[idx++] = 5; // ACK
            response[idx++] = 54; response[idx++] = 4;
            Array.Copy(_serverIpByte, 0, response, idx, 4); idx += 4;

            var vendorClassBytes = Encoding.ASCII.GetBytes(PxeClientIdentifier);
            response[idx++] = 60; response[idx++] = (byte)vendorClassBytes.Length;
            Array.Copy(vendorClassBytes, 0, response, idx, vendorClassBytes.Length);
            idx += vendorClassBytes.Length;

            var bootfileRequested = IsOptionRequested(request, 66);
            var bootFileNameRequested = IsOptionRequested(request, 67);

            if (bootfileRequested)
            {
                var nextServerLen = _serverIpAscii.Length + (addNullTerminator ? 1 : 0);
                response[idx++] = 66; response[idx++] = (byte)nextServerLen;
                Array.Copy(_serverIpAscii, 0, response, idx, _serverIpAscii.Length); idx += _serverIpAscii.Length;
                if (addNullTerminator) response[idx++] = 0x00;
            }

            if (bootFileNameRequested)
            {
                var bootFileLen = bootFile.Length + (addNullTerminator ? 1 : 0);
                response[idx++] = 67; response[idx++] = (byte)bootFileLen;
                Array.Copy(bootFile, 0, response, idx, bootFile.Length); idx += bootFile.Length;
                if (addNullTerminator) response[idx++] = 0x00;
            }

            response[idx++] = 255;
            if (idx < 300) Array.Clear(response, idx, (300 - idx));
            return response.Take(Math.Max(idx, 300)).ToArray();
        }

        private static ushort GetClientArchitecture(byte[] request)
        {
            var optOffset = FindOption(request, 93);
            // Option 93 carries the client architecture as a two-byte big-endian value after the
            // code and length bytes. A missing or truncated option falls back to 0, which is
            // treated as legacy BIOS.
            if (optOffset < 0 || optOffset + 4 > request.Length)
            {
                return 0; // Default to Legacy BIOS
            }
            return (ushort)((request[optOffset + 2] << 8) | request[optOffset + 3]);
        }

        private static bool IsOptionRequested(byte[] request, byte optionCode)
        {
            // Option 55 lists the option codes the client wants, one byte each. FindOption has
            // already checked that all of them lie inside the packet.
            var optOffset = FindOption(request, 55);
            if (optOffset < 0) return false;
            var len = request[optOffset + 1];
            for (int i = 0; i < len; i++)
            {
                if (request[optOffset + 2 + i] == optionCode) return true;
            }
            return false;
        }

        private byte[] GetBootFile(bool isLegacy, bool isIpxe)
        {
            // UEFI clients receive one of two EFI files, chosen per request by UseLightEFIBoot.
            // Legacy clients get the script URL if they run iPXE and the undionly file otherwise.
            if (!isLegacy) // is UEFI
            {
                var lightBoot = _options.CurrentValue.UseLightEFIBoot;
                return Encoding.ASCII.GetBytes(lightBoot ? LightEfi : FullEfi);
            }
            return isIpxe ? _autoexec : _bootLegacy;
        }

        private static bool IsPxeClient(byte[] request)
        {
            // Option 60 is the vendor class identifier. A match needs only "PXEClient" to appear
            // somewhere in its text.
            var optOffset = FindOption(request, 60);
            if (optOffset != -1)
            {
                var len = request[optOffset + 1];
                var str = Encoding.ASCII.GetString(request, optOffset + 2, len);
                return str.Contains(PxeClientIdentifier);
            }
            return false;
        }

        private static bool IsIpxeClient(byte[] request)
        {
            // Option 77 is the user class. A match needs only "iPXE" to appear somewhere in its
            // text.
            var optOffset = FindOption(request, 77);
            if (optOffset != -1)
            {
                var len = request[optOffset + 1];
                var str = Encoding.ASCII.GetString(request, optOffset + 2, len);
                return str.Contains(IpxeIdentifier);
            }
            return false;
        }

        private static int FindOption(byte[] packet, byte code)
        {
            // Walks the options from offset 240 as code, length, value triples. Pad bytes (0) take
            // one byte, and code 255 ends the scan. For example, if bytes 53, 1, 1 start at 240,
            // searching for 53 returns 240.
            var idx = 240;
            while (idx < packet.Length - 1)
            {
                var b = packet[idx++];
                // A code byte at the very end of the packet has no length byte, so the scan stops.
                if (b == 255 || idx >= packet.Length)
                {
                    break;
                }
                if (b == 0)
                {
                    continue;
                }
                var len = packet[idx++];
                // A declared length that runs past the packet ends the scan with no result.
                if (idx + len > packet.Length)
                {
                    break;
                }
                if (b == code)
                {
                    // The returned index points at the code byte, so callers read the length at +1
                    // and the value from +2.
                    return idx - 2;
                }
                idx += len;
            }
            return -1;
        }

        public void Dispose()
        {
            // Both sockets are released, freeing ports 67 and 4011.
            _udpClient67?.Dispose();
            _udpClient4011?.Dispose();
        }
    }
}
