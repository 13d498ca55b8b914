/*
 * Runs once as a background task when the host starts. It fetches the JSON at UpdateCheckUrl and
 * reads its tag_name. If that version is newer than ServerSettings.Version, it logs a warning;
 * otherwise it logs information. A blank URL skips the check, and any failure is logged as a
 * warning without stopping the host.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WPXEServer.Models;

namespace WPXEServer.Services
{
    /// <summary>
    /// Asks the release feed for the latest release once at start and logs whether it is newer than this one.
    /// </summary>
    public class CheckUpdateService : BackgroundService
    {
        private readonly ServerSettings _settings;
        private readonly ILogger _logger;

        public CheckUpdateService(IOptions<ServerSettings> options, ILogger<CheckUpdateService> logger)
        {
            _settings = options.Value;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (string.IsNullOrWhiteSpace(_settings.UpdateCheckUrl))
            {
                return;
            }

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                client.DefaultRequestHeaders.UserAgent.ParseAdd($"WPXEServer/{ServerSettings.Version}");
                using var response = await client.GetAsync(_settings.UpdateCheckUrl, stoppingToken);
                response.EnsureSuccessStatusCode();

                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(stoppingToken));
                var tag = json.RootElement.GetProperty("tag_name").GetString() ?? string.Empty;
                // A leading v is dropped, so the tag v1.2.0 parses as 1.2.0. A tag that is not a
                // version, such as latest, throws, and the catch below logs it as a failed check.
                var latest = Version.Parse(tag.StartsWith('v') ? tag[1..] : tag);

                // System.Version compares part by part, so 1.10.0 counts as newer than 1.9.0.
                if (latest > Version.Parse(ServerSettings.Version))
                {
                    _logger.LogWarning("A new version is available: {Latest} (running v{Current}).", tag, ServerSettings.Version);
                }
                else
                {
                    _logger.LogInformation("WPXE-Server is up to date (v{Current}).", ServerSettings.Version);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Only cancellation from the stopping token is swallowed silently above. An
                // HttpClient timeout after ten seconds also surfaces as an
                // OperationCanceledException, but its filter fails, so it lands here along with
                // non-success statuses and a missing tag_name.
                _logger.LogWarning("Update check failed: {Reason}", ex.Message);
            }
        }
    }
}
