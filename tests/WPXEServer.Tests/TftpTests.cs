/*
 * Exercises the TFTP service on port 69 through ReadAsync, which runs a full octet-mode read.
 * ReadAsync acknowledges each DATA block until a short block ends the transfer, or returns the
 * code and text of an ERROR packet. Files under iPXE must arrive whole. A missing name, or one
 * that leaves that directory, must be refused with error 1.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WPXEServer.Tests
{
    [Collection("Program")]
    public class TftpTests
    {
        private readonly ProgramFixture _program;

        public TftpTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public async Task Read_SendsIpxeFilesWholeAndRefusesOthers()
        {
            foreach (var name in new[] { "big.bin", "exact.bin" })
            {
                var (data, error) = await ReadAsync(name);
                Assert.Null(error);
                Assert.Equal(File.ReadAllBytes(Path.Combine(_program.WebRoot, "iPXE", name)), data);
            }

            // Both a nonexistent name and a path climbing out of iPXE must give "File not found"
            // with code 1.
            foreach (var name in new[] { "missing.bin", "../appsettings.json" })
            {
                var (_, error) = await ReadAsync(name);
                Assert.Equal("1 File not found", error);
            }
        }

        /// <summary>A TFTP read in octet mode: the file's bytes, or the error code and message.</summary>
        private static async Task<(byte[] Data, string? Error)> ReadAsync(string name)
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // RRQ: opcode 1, then the file name and the mode, each ended by a zero byte.
            byte[] request = [0, 1, .. Encoding.ASCII.GetBytes(name), 0, .. "octet"u8, 0];
            await udp.SendAsync(request, new IPEndPoint(IPAddress.Loopback, 69));
            var data = new MemoryStream();
            while (true)
            {
                // WaitAsync throws TimeoutException when no packet arrives within 5 seconds, which
                // fails the test.
                var received = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
                var packet = received.Buffer;
                if (packet[1] == 5)
                {
                    // Opcode 5 is ERROR; only the low byte of the code is read, and the message
                    // runs from offset 4 to just before its trailing zero.
                    return (data.ToArray(), $"{packet[3]} {Encoding.ASCII.GetString(packet, 4, packet.Length - 5)}");
                }
                Assert.Equal(3, packet[1]);
                data.Write(packet, 4, packet.Length - 4);
                // The ACK echoes the block number and goes to the endpoint the DATA came from,
                // which need not be port 69.
                await udp.SendAsync(new byte[] { 0, 4, packet[2], packet[3] }, received.RemoteEndPoint);
                // 516 is the 4-byte header plus 512 data bytes; a shorter packet ends the file, so
                // a size that is a multiple of 512 ends with an empty block.
                if (packet.Length < 516)
                {
                    return (data.ToArray(), null);
                }
            }
        }
    }
}
