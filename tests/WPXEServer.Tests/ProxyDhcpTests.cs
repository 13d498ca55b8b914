/*
 * Exercises the proxy DHCP side of the running program over loopback with hand-built BOOTP
 * packets. Packet lays out the header, and Option builds each option. DiscoverAsync sends a
 * DISCOVER to port 67 and listens on port 68 for the reply with the same xid. ReadOptions splits
 * the reply's options so that header fields and option values can be checked. The second test
 * shows that empty, truncated and non-PXE packets get no OFFER, and that a REQUEST to port 4011
 * gets an ACK at the sender's own port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WPXEServer.Tests
{
    [Collection("Program")]
    public class ProxyDhcpTests
    {
        /// <summary>
        /// Sent as option 60; the OFFER echoes only "PXEClient", and a non-PXE class such as "MSFT
        /// 5.0" gets no answer.
        /// </summary>
        private const string PxeVendorClass = "PXEClient:Arch:00000:UNDI:002001";
        /// <summary>
        /// Written into chaddr at offset 28, where the reply must carry it back.
        /// </summary>
        private static readonly byte[] ClientMac = [0x52, 0x54, 0x00, 0x12, 0x34, 0x56];
        private readonly ProgramFixture _program;

        public ProxyDhcpTests(ProgramFixture program)
        {
            _program = program;
        }

        [Theory]
        [InlineData(-1, false, true, "undionly.kpxe")]
        [InlineData(-1, false, false, "undionly.kpxe")]
        [InlineData(-1, true, true, "http://127.0.0.1:{0}/iPXE/autoexec-legacy.ipxe")]
        [InlineData(7, false, true, "ipxe.efi")]
        public async Task Discover_GetsOfferWithBootFile(int arch, bool ipxe, bool askForBootOptions, string bootFile)
        {
            bootFile = string.Format(bootFile, _program.HttpPort);
            var options = new List<byte[]> { Option(60, Encoding.ASCII.GetBytes(PxeVendorClass)) };
            // An arch of -1 leaves option 93 out; 7 is sent big-endian as [0, 7].
            if (arch >= 0) options.Add(Option(93, [0, (byte)arch]));
            if (ipxe) options.Add(Option(77, "iPXE"u8.ToArray()));
            // Listing 66 and 67 asks for server name and boot file as options; without this they
            // must be absent, and the file comes only in the header.
            if (askForBootOptions) options.Add(Option(55, [1, 3, 66, 67]));
            // A random xid keeps replies meant for other packets from matching in DiscoverAsync.
            var xid = (uint)Random.Shared.Next();

            var offer = await DiscoverAsync(Packet(1, xid, IPAddress.Any, options), TimeSpan.FromSeconds(5));

            Assert.NotNull(offer); // the OFFER carries the request's xid
            // Op 2 marks a BOOTREPLY.
            Assert.Equal(2, offer[0]);
            Assert.Equal(ClientMac, offer.AsSpan(28, 6).ToArray());
            // Offset 20 is siaddr, the next server address.
            Assert.Equal(IPAddress.Loopback, new IPAddress(offer.AsSpan(20, 4)));
            // The file field is 128 bytes at offset 108, padded with zeros.
            Assert.Equal(bootFile, Encoding.ASCII.GetString(offer, 108, 128).TrimEnd('\0'));
            var found = ReadOptions(offer);
            Assert.Equal([2], found[53]);
            Assert.Equal(IPAddress.Loopback.GetAddressBytes(), found[54]);
            Assert.Equal("PXEClient", Encoding.ASCII.GetString(found[60]));
            Assert.Equal(askForBootOptions, found.ContainsKey(66) && found.ContainsKey(67));
            if (askForBootOptions)
            {
                Assert.Equal("127.0.0.1", Encoding.ASCII.GetString(found[66]));
                Assert.Equal(bootFile, Encoding.ASCII.GetString(found[67]));
            }
        }

        [Fact]
        public async Task EmptyTruncatedAndNonPxePacketsAreIgnoredAndRequestGetsAckAtItsPort()
        {
            using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // The 240-byte header plus option 53 with zero length and no end marker.
            byte[] truncated = [.. Packet(1, 1, IPAddress.Any, []).AsSpan(0, 240), 53, 0];
            await client.SendAsync(Array.Empty<byte>(), new IPEndPoint(IPAddress.Loopback, 67));
            await client.SendAsync(truncated, new IPEndPoint(IPAddress.Loopback, 67));
            var other = Packet(1, 1, IPAddress.Any, [Option(60, "MSFT 5.0"u8.ToArray())]);
            // The truncated packet also uses xid 1, so an OFFER reaching port 68 during this
            // one-second wait fails the test too.
            Assert.Null(await DiscoverAsync(other, TimeSpan.FromSeconds(1)));

            var request = Packet(3, 2, IPAddress.Loopback, [Option(60, Encoding.ASCII.GetBytes(PxeVendorClass))]);
            // The ACK is read on this same socket, so the server must answer the request's source
            // port rather than 68.
            await client.SendAsync(request, new IPEndPoint(IPAddress.Loopback, 4011));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var ack = (await client.ReceiveAsync(timeout.Token)).Buffer;
            Assert.Equal([5], ReadOptions(ack)[53]);
            // Bytes 4 to 7 hold the xid, which the ACK must echo.
            Assert.Equal(request.AsSpan(4, 4).ToArray(), ack.AsSpan(4, 4).ToArray());
        }

        /// <summary>Sends a DISCOVER to port 67 and waits for the OFFER with its xid on port 68.</summary>
        private static async Task<byte[]?> DiscoverAsync(byte[] discover, TimeSpan wait)
        {
            // Needs port 68 free on this machine; EnableBroadcast lets this socket take part in
            // broadcast traffic.
            using var client = new UdpClient(new IPEndPoint(IPAddress.Any, 68)) { EnableBroadcast = true };
            await client.SendAsync(discover, new IPEndPoint(IPAddress.Loopback, 67));
            using var timeout = new CancellationTokenSource(wait);
            try
            {
                while (true)
                {
                    var answer = (await client.ReceiveAsync(timeout.Token)).Buffer;
                    // Replies with other xids are skipped, and waiting goes on until the deadline.
                    if (answer.AsSpan(4, 4).SequenceEqual(discover.AsSpan(4, 4)))
                    {
                        return answer;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A timeout becomes null, so callers can assert that no answer came.
                return null;
            }
        }

        /// <summary>
        /// Code, one length byte, then the value; values must stay within 255 bytes.
        /// </summary>
        private static byte[] Option(byte code, byte[] value) => [code, (byte)value.Length, .. value];

        private static byte[] Packet(byte messageType, uint xid, IPAddress clientAddress, List<byte[]> options)
        {
            var header = new byte[240];
            // Op 1 (BOOTREQUEST), hardware type 1 (Ethernet), hardware address length 6.
            header[0] = 1; header[1] = 1; header[2] = 6;
            // Big-endian xid in bytes 4 to 7, e.g. 0x01020304 gives 01 02 03 04.
            header[4] = (byte)(xid >> 24); header[5] = (byte)(xid >> 16); header[6] = (byte)(xid >> 8); header[7] = (byte)xid;
            clientAddress.GetAddressBytes().CopyTo(header, 12);
            ClientMac.CopyTo(header, 28);
            byte[] cookie = [0x63, 0x82, 0x53, 0x63];
            cookie.CopyTo(header, 236);
            // Option 53 comes first, then the caller's options, then the end marker 255.
            return [.. header, 53, 1, messageType, .. options.SelectMany(o => o), 255];
        }

        private static Dictionary<byte, byte[]> ReadOptions(byte[] packet)
        {
            var options = new Dictionary<byte, byte[]>();
            // Walks code, length and value from just after the cookie until 255 or the end of the
            // packet; a repeated code keeps the last value.
            for (var i = 240; i < packet.Length && packet[i] != 255; i += 2 + packet[i + 1])
            {
                options[packet[i]] = packet.AsSpan(i + 2, packet[i + 1]).ToArray();
            }
            return options;
        }
    }
}
