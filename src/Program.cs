/*
 * Sets up and runs an HTTP host that streams files from a web root and starts the PXE boot
 * services alongside it. The web root path is resolved from configuration before the host builder
 * is created, and ServerSettings is read at that point to choose the listening address and port.
 * Two inline middlewares run in a fixed order: request logging wraps file serving, so each served
 * file is logged both on entry and on completion. On Windows the console is first switched to
 * virtual terminal mode so that the ANSI colour and hyperlink escapes written to it are rendered.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Console;
using WPXEServer;
using WPXEServer.Logging;
using WPXEServer.Models;
using WPXEServer.Services;

public class Program
{
    /// <summary>
    /// Windows console API imports used only by EnableVTMode. Main calls them only when
    /// OperatingSystem.IsWindows is true.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GetStdHandle(int nStdHandle);
    [DllImport("kernel32.dll")]
    internal static extern bool GetConsoleMode(nint hConsoleHandle, out uint lpMode);
    [DllImport("kernel32.dll")]
    internal static extern bool SetConsoleMode(nint hConsoleHandle, uint dwMode);

    static void Main(string[] args)
    {
        // Adds virtual terminal processing to the current stdout console mode. If GetConsoleMode
        // fails, for example when output is not attached to a console, the mode is left unchanged.
        void EnableVTMode()
        {
            const int STD_OUTPUT_HANDLE = -11;
            const uint ENABLE_VIRTUAL_TERMINAL_PROCESSING = 0x0004;

            var hOut = GetStdHandle(STD_OUTPUT_HANDLE);
            if (GetConsoleMode(hOut, out uint dwMode))
            {
                SetConsoleMode(hOut, dwMode | ENABLE_VIRTUAL_TERMINAL_PROCESSING);
            }
        }

        // The web root has to be known before CreateBuilder because WebRootPath can only be set
        // through WebApplicationOptions. GetWebRootPath therefore reads appsettings.json on its
        // own.
        var wwwrootPath = GetWebRootPath();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = wwwrootPath
        });

        // The file is loaded by its absolute path under the base directory and is not optional, so
        // a missing appsettings.json stops startup here.
        builder.Configuration.AddJsonFile(
            Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            optional: false,
            reloadOnChange: true);

        if (OperatingSystem.IsWindows())
            EnableVTMode();

        // These sections bind to options that services receive through IOptions or
        // IOptionsMonitor. The hosted services are started by the host when app.Run begins.
        builder.Services.Configure<ServerSettings>(builder.Configuration.GetSection("ServerSettings"));
        builder.Services.Configure<BootSettings>(builder.Configuration.GetSection("BootSettings"));
        builder.Services.Configure<PathOverrides>(builder.Configuration.GetSection("PathOverrides"));
        builder.Services.AddSingleton<TftpServer>();
        builder.Services.AddSingleton<ProxyDhcpServer>();
        builder.Services.AddHostedService<CheckUpdateService>();
        builder.Services.AddHostedService<AutoIpxeConfigService>();
        builder.Services.AddHostedService<TftpServerService>();
        builder.Services.AddHostedService<ProxyDhcpServerService>();

        // ServerSettings is also bound directly here because the listen URL must be fixed before
        // Build. A missing section fails startup with this exception.
        var serverSettings = builder.Configuration.GetSection("ServerSettings").Get<ServerSettings>()
            ?? throw new InvalidOperationException("ServerSettings section is missing from configuration");

        var serverIp = serverSettings.ServerIP;
        var httpPort = serverSettings.HttpPort;

        // The HTTP listener binds only to the configured server IP, not to all interfaces.
        builder.WebHost.UseUrls($"http://{serverIp}:{httpPort}");
        builder.Logging.ClearProviders();
        // Clearing the default providers leaves a single console logger. Its FormatterName must
        // equal the name of the formatter registered on the next line, or that formatter is not
        // used.
        builder.Logging.AddConsole(options => options.FormatterName = "noeventid")
            .AddConsoleFormatter<NoEventIdConsoleFormatter, ConsoleFormatterOptions>();

        var app = builder.Build();

        CenterText($"WPXE-Server (v{ServerSettings.Version}) started.");
        CenterText($"Server IP: {serverIp}");
        CenterText("Press CTRL + C to exit.");
        Console.WriteLine();

        var loggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
        var httpLoggerService = loggerFactory.CreateLogger("HttpServerService");
        var httpLoggerServer = loggerFactory.CreateLogger("HttpServer");
        var appLogger = loggerFactory.CreateLogger("");

        // The message embeds terminal escape sequences: OSC 8 wraps the label as a clickable
        // hyperlink, and SGR 34 and 0 colour it blue and then reset the colour.
        appLogger.LogInformation("If you find WPXE-server useful, please consider a donation! — \x1b]8;;https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID\x1b\\\x1b[34mPayPal\x1b[0m\x1b]8;;\x1b\\ (CTRL + Click)");
        appLogger.LogInformation("Join our Discord. — \x1b]8;;https://discord.gg/YOUR_INVITE_CODE\x1b\\\x1b[34mPeldetix Discord\x1b[0m\x1b]8;;\x1b\\");

        // Request Logging Middleware
        app.Use(async (context, next) =>
        {
            // This middleware is registered first, so it surrounds all later middleware. The
            // finish line uses the final status code, a ContentLength that is empty unless
            // something set it, and the elapsed time in seconds.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            httpLoggerServer.LogInformation("Request from {ip} - {method} {path}",
                context.Connection.RemoteIpAddress,
                context.Request.Method,
                context.Request.Path);

            await next();

            httpLoggerServer.LogInformation("Request finished from {ip} - {statusCode} - {method} {path} {contentLength}bytes {elapsed}s",
                context.Connection.RemoteIpAddress,
                context.Response.StatusCode,
                context.Request.Method,
                context.Request.Path,
                context.Response.ContentLength,
                stopwatch.Elapsed.TotalSeconds);
        });

        // Manual file serving with optimized streaming
        app.Use(async (context, next) =>
        {
            var reqPath = context.Request.Path.Value;
            // Once the response has started, the headers can no longer be changed, so the request
            // is passed on untouched.
            if (string.IsNullOrEmpty(reqPath) || context.Response.HasStarted)
            {
                await next();
                return;
            }

            var rootFullPath = Path.GetFullPath(wwwrootPath);
            // Leading slashes are trimmed because Path.Combine would otherwise treat "/x" as
            // rooted and drop the web root. GetFullPath then collapses any ".." segments.
            var filePath = Path.GetFullPath(Path.Combine(rootFullPath, reqPath.TrimStart('/')));
            var relativePath = Path.GetRelativePath(rootFullPath, filePath);
            // A path that resolves outside the root yields a relative path starting with "..". For
            // example "/../a.txt" gives "..", the separator and "a.txt". A path on another drive
            // yields a rooted relative path. Both cases fall through to the next middleware.
            if (relativePath == ".." ||
                relativePath.StartsWith(".." + Path.DirectorySeparatorChar) ||
                relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
                Path.IsPathRooted(relativePath))
            {
                await next();
                return;
            }

            if (File.Exists(filePath))
            {
                var fileName = Path.GetFileName(filePath);
                // Names beginning with a dot are sent as text/plain and logged. Every other file
                // is sent as a generic binary stream.
                if (fileName.StartsWith('.'))
                {
                    httpLoggerServer.LogInformation("Serving hidden file: {Path}", reqPath);
                    context.Response.ContentType = "text/plain";
                }
                else
                {
                    context.Response.ContentType = "application/octet-stream";
                }

                // Use large buffer for performance and async I/O
                using var fileStream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1024 * 1024, // 1MB buffer
                    useAsync: true);

                // Content-Length is set from the file size before any bytes are written. Copying
                // is cancelled through RequestAborted if the client disconnects, and returning
                // here ends the pipeline for this request.
                context.Response.ContentLength = fileStream.Length;
                await fileStream.CopyToAsync(context.Response.Body, bufferSize: 1024 * 1024, context.RequestAborted);
                return;
            }

            // Directories and missing files reach this point, because File.Exists is false for
            // both.
            await next();
        });

        var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
        // These callbacks run on host lifetime events: the first once the server is listening, the
        // second when shutdown begins.
        lifetime.ApplicationStarted.Register(() =>
        {
            httpLoggerService.LogInformation("Server starting...");
            httpLoggerServer.LogInformation("Listening on Port {Port} (TCP).", httpPort);
        });
        lifetime.ApplicationStopping.Register(() =>
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(">>> Shutdown signal received (Ctrl+C). Waiting for active transfers to complete...");
            Console.ResetColor();
        });

        try
        {
            // Run blocks until shutdown. A startup failure such as a port that cannot be bound is
            // printed, logged as critical, and then waits for a key press so the message stays
            // visible.
            app.Run();
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"Failed to start web server: {ex.Message}");
            Console.ResetColor();
            httpLoggerService.LogCritical(ex, "Web server failed to start");
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
        }
    }

    internal static string GetWebRootPath()
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .Build();

        var pathOverrides = configuration.GetSection("PathOverrides").Get<PathOverrides>();
        // A non-blank WebRootPath override is returned exactly as configured. Otherwise the path
        // defaults to wwwroot under the base directory.
        if (!string.IsNullOrWhiteSpace(pathOverrides?.WebRootPath))
        {
            return pathOverrides.WebRootPath;
        }

        // Default: wwwroot in the application's base directory
        return Path.Combine(AppContext.BaseDirectory, "wwwroot");
    }

    internal static void CenterText(string text)
    {
        int width = Console.WindowWidth;
        // The padding is half of the unused width, floored at zero. For example, a window 80 wide
        // and a 20-character text give 30 leading spaces, while text wider than the window gets
        // none.
        int leftPadding = Math.Max(0, (width - text.Length) / 2);
        Console.WriteLine(new string(' ', leftPadding) + text);
    }
}
