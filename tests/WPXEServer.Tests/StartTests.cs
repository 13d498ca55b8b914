/*
 * Checks that the running program printed its start banner and serves the web root over HTTP.
 * Files come back byte for byte with a media type. A dot-named file is served too. A raw request
 * whose path climbs above the web root gets 404.
 */
using System.Net.Sockets;
using System.Text;

namespace WPXEServer.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        private readonly ProgramFixture _program;

        public StartTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public async Task Start_PrintsBannerAndServesWebRootOverHttp()
        {
            Assert.Contains("WPXE-Server (v1.0.0) started.", _program.Output);
            using var http = _program.CreateHttpClient();

            using var file = await http.GetAsync("/iPXE/big.bin");
            Assert.Equal(200, (int)file.StatusCode);
            Assert.Equal("application/octet-stream", file.Content.Headers.ContentType?.MediaType);
            // The body must match the file on disk byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_program.WebRoot, "iPXE", "big.bin")), await file.Content.ReadAsByteArrayAsync());

            using var hidden = await http.GetAsync("/iPXE/.notes");
            // A dot-prefixed file is still served, as text/plain.
            Assert.Equal("text/plain", hidden.Content.Headers.ContentType?.MediaType);
            Assert.Equal("hidden", await hidden.Content.ReadAsStringAsync());

            // Sent as is, since HttpClient would drop the "..".
            using var tcp = new TcpClient("127.0.0.1", _program.HttpPort);
            var stream = tcp.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("GET /../app/appsettings.json HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n\r\n"));
            var answer = await new StreamReader(stream).ReadToEndAsync();
            // A path above the web root must get 404 rather than the file there.
            Assert.StartsWith("HTTP/1.1 404", answer);
        }
    }
}
