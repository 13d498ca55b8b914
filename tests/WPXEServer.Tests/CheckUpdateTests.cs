/*
 * Tests the update check in two ways. Against the running program, the fixture's feed announces
 * v99.0.0. In-process, the check runs against a local feed with a logger that records every entry.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WPXEServer.Models;
using WPXEServer.Services;

namespace WPXEServer.Tests
{
    [Collection("Program")]
    public class CheckUpdateTests
    {
        private readonly ProgramFixture _program;

        public CheckUpdateTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public async Task Start_WarnsOfNewerRelease()
        {
            // The warning must quote the feed's tag as given, v prefix included, and the running
            // version 1.0.0.
            await _program.WaitForOutput("A new version is available: v99.0.0 (running v1.0.0).");
        }

        /// <summary>
        /// A matching tag must log information. JSON without tag_name, or a port with nothing
        /// listening, must each log exactly one warning, and the check must never throw.
        /// </summary>
        [Theory]
        [InlineData("{\"tag_name\": \"v1.0.0\"}", LogLevel.Information, "up to date")]
        [InlineData("{\"name\": \"v2.0.0\"}", LogLevel.Warning, "Update check failed")]
        [InlineData(null, LogLevel.Warning, "Update check failed")]
        public async Task Check_LogsUpToDateOrWarnsAndGoesOn(string? feed, LogLevel level, string expected)
        {
            // When feed is null, nothing serves this port, so the request fails to connect.
            var port = ProgramFixture.FreePort();
            using var listener = feed == null ? null : ProgramFixture.ServeText(port, feed);
            var logger = new ListLogger();
            var settings = new ServerSettings { UpdateCheckUrl = $"http://127.0.0.1:{port}/latest.json" };
            var service = new CheckUpdateService(Options.Create(settings), logger);

            await service.StartAsync(CancellationToken.None);
            // ExecuteTask is the check itself, so awaiting it guarantees the single log entry has
            // been written.
            await service.ExecuteTask!;

            var entry = Assert.Single(logger.Entries);
            Assert.Equal(level, entry.Level);
            Assert.Contains(expected, entry.Message);
        }

        private sealed class ListLogger : ILogger<CheckUpdateService>
        {
            public List<(LogLevel Level, string Message)> Entries { get; } = [];

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
                Entries.Add((logLevel, formatter(state, exception)));
        }
    }
}
