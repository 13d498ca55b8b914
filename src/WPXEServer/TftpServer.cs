/*
 * Serves read-only TFTP downloads of files under an iPXE folder in the web root, on UDP port 69 at
 * the configured server IP. Start creates the listener and wires read requests and errors to
 * handlers. Stop unhooks and disposes the listener and clears it, so Start can run again. Each
 * read request is mapped to a path, checked to stay inside the root, and streamed from a file that
 * is closed when the transfer finishes or fails.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using Tftp.Net;
using WPXEServer.Models;
namespace WPXEServer
{
    public sealed class TftpServer
    {
        private readonly string _ipxePath;
        private Tftp.Net.TftpServer _server;
        private readonly string _serverIp;
        private readonly ILogger _logger;
        public TftpServer(ILogger<TftpServer> logger, IOptions<ServerSettings> options, IOptions<PathOverrides> path)
        {
            // Falls back to wwwroot beside the app's binaries when no WebRootPath override is set;
            // for example, base /app/ gives /app/wwwroot/iPXE.
            _ipxePath = Path.Combine(string.IsNullOrWhiteSpace(path.Value.WebRootPath) ? Path.Combine(AppContext.BaseDirectory, "wwwroot") : path.Value.WebRootPath, "iPXE");
            _serverIp = options.Value.ServerIP;
            _logger = logger;
        }
        public void Start()
        {
            if (_server != null) { _logger.LogWarning("Already started."); return; }
            // IPAddress.Parse throws if ServerIP is not a valid address, so Start fails before any
            // handler is attached.
            _server = new Tftp.Net.TftpServer(new IPEndPoint(IPAddress.Parse(_serverIp), 69));
            _server.OnReadRequest += HandleReadRequest;
            _server.OnError += HandleError;
            _server.Start();
            _logger.LogInformation("Listening on port 69 (UDP).");
        }
        public void Stop()
        {
            if (_server == null) return;
            _server.OnReadRequest -= HandleReadRequest;
            _server.OnError -= HandleError;
            _server.Dispose();
            _server = null;
            _logger.LogInformation("Server stopped.");
        }
        private void HandleReadRequest(ITftpTransfer transfer, EndPoint client)
        {
            // Backslashes become the platform separator and leading separators are removed, so
            // Path.Combine does not treat the name as rooted and discard the iPXE folder.
            string fileName = transfer.Filename
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            // The trailing separator makes the prefix check reject sibling folders such as iPXE2.
            string root = Path.GetFullPath(_ipxePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(_ipxePath, fileName));
            // GetFullPath resolves ".." segments, so a name like "../x" lands outside root and is
            // answered with error code 1.
            if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
            {
                transfer.Cancel(new TftpErrorPacket(1, "File not found"));
                transfer.Dispose();
                _logger.LogWarning("File not found: {file}", transfer.Filename);
                return;
            }
            _logger.LogInformation("Request from {client}: {file}", client, transfer.Filename);
            // Both the finished and error callbacks dispose this stream together with the
            // transfer.
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            transfer.OnFinished += _ =>
            {
                fs.Dispose();
                transfer.Dispose();
                _logger.LogInformation("Transfer finished: {file}", transfer.Filename);
            };
            transfer.OnError += (t, e) =>
            {
                fs.Dispose();
                transfer.Dispose();
                _logger.LogError("Transfer error: {error}", e);
            };
            transfer.Start(fs);
        }
        private void HandleError(TftpTransferError error) => _logger.LogError("Error: {error}", error);
    }
}
