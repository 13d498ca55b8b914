/*
 * Hosts the ProxyDHCP listener as a background service. It returns the listener's own task, so the
 * host's stopping token is what ends the listening.
 */
using Microsoft.Extensions.Hosting;

namespace WPXEServer.Services
{
    /// <summary>
    /// Runs the ProxyDHCP listener until the host stops.
    /// </summary>
    public class ProxyDhcpServerService : BackgroundService
    {
        private readonly ProxyDhcpServer _proxyDhcpServer;

        public ProxyDhcpServerService(ProxyDhcpServer proxyDhcpServer)
        {
            _proxyDhcpServer = proxyDhcpServer;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            return _proxyDhcpServer.ListenDhcpAsync(stoppingToken);
        }
    }
}
