// Stand-in for the Tftp.Net library, which NuGet doesn't serve here: written from the calls in
// src/WPXEServer/TftpServer.cs, with only the members that it uses.
namespace Tftp.Net
{
    /// <summary>
    /// A TFTP ERROR packet (RFC 1350): an error code and a message for the peer.
    /// </summary>
    public class TftpErrorPacket
    {
        private readonly ushort _errorCode;
        private readonly string _errorMessage;

        public TftpErrorPacket(ushort errorCode, string errorMessage)
        {
            _errorCode = errorCode;
            _errorMessage = errorMessage;
        }

        internal byte[] ToBytes()
        {
            var message = System.Text.Encoding.ASCII.GetBytes(_errorMessage);
            var packet = new byte[5 + message.Length];
            packet[1] = TftpOpcode.Error;
            packet[2] = (byte)(_errorCode >> 8);
            packet[3] = (byte)_errorCode;
            message.CopyTo(packet, 4);
            return packet;
        }
    }

    /// <summary>
    /// What went wrong in a transfer or at the server's port.
    /// </summary>
    public class TftpTransferError
    {
        private readonly string _description;

        public TftpTransferError(string description)
        {
            _description = description;
        }

        public override string ToString() => _description;
    }

    internal static class TftpOpcode
    {
        public const byte ReadRequest = 1;
        public const byte Data = 3;
        public const byte Ack = 4;
        public const byte Error = 5;
    }
}
