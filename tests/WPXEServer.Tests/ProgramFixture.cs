/*
 * Runs the built server as a child process, once for the whole Program collection. InitializeAsync
 * finds the repository root and copies the build output for the test's configuration. It then
 * fills a temporary web root, starts a local update feed and writes appsettings.json. Finally it
 * launches the program and waits for its listeners on UDP ports 69, 67 and 4011 and its HTTP port.
 * Standard output and error go into one buffer that WaitForOutput polls, and DisposeAsync kills
 * the process and deletes the temporary folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WPXEServer.Tests
{
    /// <summary>
    /// Starts the built program as a user does: a copy of its output folder with its own appsettings.json,
    /// a temporary web root and an update feed, run with `dotnet WPXEServer.dll`.
    /// </summary>
    public sealed class ProgramFixture : IAsyncLifetime
    {
        /// <summary>
        /// The process's output and error callbacks append to this buffer on other threads, so
        /// every access locks it.
        /// </summary>
        private readonly StringBuilder _output = new();
        private readonly DirectoryInfo _temp = Directory.CreateTempSubdirectory("wpxe-");
        private Process? _process;
        private HttpListener? _updateFeed;

        public string WebRoot => Path.Combine(_temp.FullName, "www");
        /// <summary>
        /// Chosen once when the fixture is built and written into appsettings.json, so the tests
        /// and the program use the same port.
        /// </summary>
        public int HttpPort { get; } = FreePort();

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public async Task InitializeAsync()
        {
            // Tests run from bin/<configuration>/<framework>/, so the parent folder's name is the
            // configuration, for example Debug for bin/Debug/net10.0. The server build is taken
            // from that same configuration.
            var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var configuration = testOutput.Parent!.Name;
            var root = testOutput;
            // Climbs until a folder contains src/WPXEServer.csproj. If no such folder exists,
            // Parent becomes null at the filesystem root and the next check throws.
            while (!File.Exists(Path.Combine(root.FullName, "src", "WPXEServer.csproj")))
            {
                root = root.Parent!;
            }

            var app = Path.Combine(_temp.FullName, "app");
            // The program runs from a copy, so the appsettings.json written below never touches
            // the build output.
            CopyFolder(Path.Combine(root.FullName, "src", "bin", configuration, "net10.0"), app);

            // One Windows image, Win, with install.wim. The HTTP test in AutoIpxeConfigTests
            // expects its scripts.
            Touch(WebRoot, "images/Win/sources/boot.wim", "images/Win/sources/install.wim", "images/Win/boot/bcd", "images/Win/boot/boot.sdi");
            Directory.CreateDirectory(Path.Combine(WebRoot, "iPXE"));
            // 1300 bytes makes three 512-byte TFTP blocks, the last of 276 bytes. 1024 bytes fills
            // exactly two blocks, so its transfer ends with an empty third block.
            File.WriteAllBytes(Path.Combine(WebRoot, "iPXE", "big.bin"), RandomBytes(1300));
            File.WriteAllBytes(Path.Combine(WebRoot, "iPXE", "exact.bin"), RandomBytes(1024));
            File.WriteAllText(Path.Combine(WebRoot, "iPXE", ".notes"), "hidden");

            var feedPort = FreePort();
            // Kept open until DisposeAsync. v99.0.0 is newer than 1.0.0, so the program logs the
            // warning that CheckUpdateTests waits for.
            _updateFeed = ServeText(feedPort, "{\"tag_name\": \"v99.0.0\"}");

            // The anonymous member HttpPort serialises under its own name, which matches the
            // ServerSettings property it binds to.
            File.WriteAllText(Path.Combine(app, "appsettings.json"), JsonSerializer.Serialize(new
            {
                ServerSettings = new { ServerIP = "127.0.0.1", HttpPort, UpdateCheckUrl = $"http://127.0.0.1:{feedPort}/latest.json" },
                BootSettings = new { AutoIpxeConfig = true },
                PathOverrides = new { WebRootPath = WebRoot },
            }));

            var start = new ProcessStartInfo("dotnet", "WPXEServer.dll")
            {
                WorkingDirectory = app,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _process = Process.Start(start)!;
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine start the
            // reads. A null Data at end of stream only appends an empty line.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // Each wait searches the whole output gathered so far, so the four lines may appear in
            // any order.
            foreach (var line in new[] { "port 69 (UDP)", "port 67 (UDP)", "port 4011 (UDP)", $"Listening on Port {HttpPort} (TCP)" })
            {
                await WaitForOutput(line);
            }
        }

        public async Task WaitForOutput(string text)
        {
            // Polls every 100 ms for up to 30 seconds. If the process has already exited, it fails
            // at once, with the whole output in the message.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!Output.Contains(text))
            {
                if (DateTime.UtcNow > deadline || _process!.HasExited)
                {
                    throw new TimeoutException($"The program did not print '{text}'. Its output:{Environment.NewLine}{Output}");
                }
                await Task.Delay(100);
            }
        }

        public HttpClient CreateHttpClient() => new() { BaseAddress = new Uri($"http://127.0.0.1:{HttpPort}") };

        public Task DisposeAsync()
        {
            // Kills the whole process tree and waits for it to exit before the temporary folder is
            // deleted.
            _process?.Kill(entireProcessTree: true);
            _process?.WaitForExit();
            _updateFeed?.Close();
            _temp.Delete(recursive: true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Port 0 makes the OS choose a free TCP port. The listener is stopped at once, and only
        /// the number is kept.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Answers every request on 127.0.0.1:port with the given body.</summary>
        public static HttpListener ServeText(int port, string body)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Serves requests in the background until the caller closes the returned listener.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Every request gets the same body, whatever its path or method.
                    var bytes = Encoding.UTF8.GetBytes(body);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>Creates each relative path under root as an empty file, with its folders.</summary>
        public static void Touch(string root, params string[] paths)
        {
            foreach (var path in paths)
            {
                var full = Path.Combine(root, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                // The files are empty because only their paths matter to the tests.
                File.WriteAllBytes(full, []);
            }
        }

        private static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            Random.Shared.NextBytes(bytes);
            return bytes;
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                // Each file keeps its path relative to the source folder under the target folder.
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
        }
    }

    /// <summary>
    /// Binds the name Program to ProgramFixture, so every class marked [Collection("Program")]
    /// shares one running server.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
