using Microsoft.Extensions.Hosting;

namespace WPXEServer.Services
{
    /// <summary>
    /// Starts the TFTP server with the host and stops it on shutdown.
    /// </summary>
    public class TftpServerService : IHostedService
    {
        private readonly TftpServer _tftpServer;

        public TftpServerService(TftpServer tftpServer)
        {
            _tftpServer = tftpServer;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _tftpServer.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _tftpServer.Stop();
            return Task.CompletedTask;
        }
    }
}
