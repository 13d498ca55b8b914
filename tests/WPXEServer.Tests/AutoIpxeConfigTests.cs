/*
 * Checks the iPXE scripts that AutoIpxeConfigService writes, in both the EFI copy (autoexec.ipxe)
 * and the legacy copy (autoexec-legacy.ipxe). One test reads the scripts over HTTP from the
 * running program and its fixture web root. The others build a temporary web root of empty image
 * files, register only that service with in-memory settings, start it in-process and read the
 * script files from disk. Every test gets its own web root, which Dispose deletes.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Text.RegularExpressions;
using WPXEServer.Models;
using WPXEServer.Services;

namespace WPXEServer.Tests
{
    /// <summary>
    /// Puts this class in the Program collection, which shares the single ProgramFixture.
    /// Parallelization is also disabled for the whole assembly, so no other test runs while this
    /// one changes environment variables.
    /// </summary>
    [Collection("Program")]
    public class AutoIpxeConfigTests : IDisposable
    {
        private readonly ProgramFixture _program;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty web root
        /// that nothing else writes into.
        /// </summary>
        private readonly DirectoryInfo _webRoot = Directory.CreateTempSubdirectory("wpxe-web-");

        public AutoIpxeConfigTests(ProgramFixture program)
        {
            _program = program;
            Directory.CreateDirectory(Path.Combine(_webRoot.FullName, "iPXE"));
        }

        public void Dispose() => _webRoot.Delete(recursive: true);

        [Fact]
        public async Task Start_WritesWindowsScriptsServedOverHttp()
        {
            using var http = _program.CreateHttpClient();
            var server = $"http://127.0.0.1:{_program.HttpPort}";
            var efi = await http.GetStringAsync("/iPXE/autoexec.ipxe");
            var legacy = await http.GetStringAsync("/iPXE/autoexec-legacy.ipxe");

            foreach (var script in new[] { efi, legacy })
            {
                Assert.Contains($"kernel {server}/iPXE/wimboot || goto failed", script);
                Assert.Contains($"initrd {server}/images/Win/wpxe/winpeshl.ini || goto failed", script);
                Assert.Contains($"initrd {server}/images/Win/wpxe/wpxe.cmd || goto failed", script);
                Assert.Contains($"initrd {server}/images/Win/boot/bcd BCD || goto failed", script);
                Assert.Contains($"initrd {server}/images/Win/boot/boot.sdi boot.sdi || goto failed", script);
                Assert.Contains($"initrd {server}/images/Win/sources/boot.wim boot.wim || goto failed", script);
            }
            // DoesNotContain matches anywhere in the text, so the legacy script must not mention
            // dhcp at all, not merely skip the command.
            Assert.Contains("dhcp || goto dhcp_failed", efi);
            Assert.DoesNotContain("dhcp", legacy);

            // The generated helper files are served as well. wpxe.cmd must start setup.exe with
            // the install image path on drive Z:, and winpeshl.ini must name wpxe.cmd under
            // System32.
            Assert.Contains(@"X:\sources\setup.exe /InstallFrom:""Z:\Win\Sources\install.wim""", await http.GetStringAsync("/images/Win/wpxe/wpxe.cmd"));
            Assert.Contains(@"%SYSTEMROOT%\System32\wpxe.cmd", await http.GetStringAsync("/images/Win/wpxe/winpeshl.ini"));
        }

        [Theory]
        [InlineData(".treeinfo", "images/pxeboot", "inst.repo=http://127.0.0.1:8080/images/Linux")]
        [InlineData("LiveOS/squashfs.img", "isolinux", "root=live:http://127.0.0.1:8080/images/Linux/LiveOS/squashfs.img ro rd.live.image rd.networking=1")]
        [InlineData("live/filesystem.squashfs", "live", "fetch=http://127.0.0.1:8080/images/Linux/live/filesystem.squashfs boot=live config components union=overlay username=user")]
        [InlineData("casper/filesystem.squashfs", "casper", "url=http://127.0.0.1:8080/images/Linux")]
        public async Task LinuxImage_GetsKernelArgumentsOfItsKind(string marker, string bootFolder, string arguments)
        {
            Image("Linux", marker, $"{bootFolder}/vmlinuz", $"{bootFolder}/initrd.img");

            await StartServiceAsync();

            foreach (var script in Scripts())
            {
                Assert.Contains($"kernel http://127.0.0.1:8080/images/Linux/{bootFolder}/vmlinuz {arguments} || goto failed", script);
                Assert.Contains($"initrd http://127.0.0.1:8080/images/Linux/{bootFolder}/initrd.img || goto failed", script);
            }
        }

        [Fact]
        public async Task BootMenu_ListsWindowsAndLinuxImagesAndSkipsUnknown()
        {
            // Win has the Windows boot files, and Linux has a kernel and initrd under casper with
            // no squashfs. Other has only a text file, so only the first two are expected as menu
            // entries.
            Image("Win", "sources/boot.wim", "sources/install.wim", "boot/bcd", "boot/boot.sdi");
            Image("Linux", "casper/vmlinuz", "casper/initrd");
            Image("Other", "readme.txt");

            await StartServiceAsync(bootMenu: true);

            foreach (var script in Scripts())
            {
                // Item numbers are not fixed, so each is captured and the pair only has to be 1
                // and 2 in some order. The Linux label must then be followed directly by its
                // kernel line.
                var windows = Regex.Match(script, @"^item boot(\d) \[Windows\] Win$", RegexOptions.Multiline);
                var linux = Regex.Match(script, @"^item boot(\d) \[Linux\] Linux$", RegexOptions.Multiline);
                Assert.True(windows.Success && linux.Success, script);
                Assert.Equal(["1", "2"], new[] { windows.Groups[1].Value, linux.Groups[1].Value }.Order());
                Assert.Contains($":boot{linux.Groups[1].Value}{Environment.NewLine}kernel http://127.0.0.1:8080/images/Linux/casper/vmlinuz url=", script);
                // With DefaultFolder empty, the menu's default must still be the Windows entry.
                Assert.Contains("choose --default boot" + windows.Groups[1].Value, script);
                Assert.DoesNotContain("Other", script);
            }
        }

        [Fact]
        public async Task WinPeImage_TakesItsExtraFilesAndBootFilesInTheirCase()
        {
            // The file names here use mixed case. The script must use them as found on disk, while
            // the second initrd names stay BCD, boot.sdi and boot.wim. With no install image, none
            // of the wpxe helper files may appear.
            Image("PE", "sources/Boot.wim", "boot/BCD", "boot/Boot.SDI", "extrafiles/startnet.cmd");

            await StartServiceAsync();

            foreach (var script in Scripts())
            {
                Assert.Contains("initrd http://127.0.0.1:8080/images/PE/extrafiles/startnet.cmd", script);
                Assert.Contains("/images/PE/boot/BCD BCD || goto failed", script);
                Assert.Contains("/images/PE/boot/Boot.SDI boot.sdi || goto failed", script);
                Assert.Contains("/images/PE/sources/Boot.wim boot.wim || goto failed", script);
                Assert.DoesNotContain("wpxe", script);
            }
        }

        /// <summary>
        /// With no WPXE_USERNAME, wpxe.cmd must prompt for the share user. With one set, it must
        /// map Z: as that user, using the WPXE_PASSWORD value.
        /// </summary>
        [Theory]
        [InlineData(null, @"set /p USERNAME=Type the username for \\127.0.0.1\images:")]
        [InlineData("admin", @"net use Z: ""\\127.0.0.1\images"" /user:admin secret")]
        public async Task WindowsInstaller_LogsInAsWpxeUser(string? username, string expected)
        {
            Image("Win", "sources/boot.wim", "sources/install.esd", "boot/bcd", "boot/boot.sdi");
            // The variables are set only while the service starts. The finally block clears them
            // even if the start fails, so they cannot reach later tests in the same process.
            Environment.SetEnvironmentVariable("WPXE_USERNAME", username);
            Environment.SetEnvironmentVariable("WPXE_PASSWORD", username == null ? null : "secret");
            try
            {
                await StartServiceAsync();
            }
            finally
            {
                Environment.SetEnvironmentVariable("WPXE_USERNAME", null);
                Environment.SetEnvironmentVariable("WPXE_PASSWORD", null);
            }

            var wpxe = File.ReadAllText(Path.Combine(_webRoot.FullName, "images", "Win", "wpxe", "wpxe.cmd"));
            Assert.Contains(expected, wpxe);
            // The script writes Sources with a capital S although the folder on disk is sources,
            // and it uses the .esd image that is the only install image here.
            Assert.Contains(@"/InstallFrom:""Z:\Win\Sources\install.esd""", wpxe);
        }

        /// <summary>
        /// In the first case there are no images at all. In the second, DefaultFolder names a
        /// folder that does not exist. Either way, neither script file may be written.
        /// </summary>
        [Theory]
        [InlineData(false, "")]
        [InlineData(true, "Missing")]
        public async Task NoImagesOrMissingDefaultFolder_WritesNoScript(bool withImages, string defaultFolder)
        {
            if (withImages)
            {
                Image("Linux", "casper/vmlinuz", "casper/initrd");
            }

            await StartServiceAsync(defaultFolder: defaultFolder);

            Assert.False(File.Exists(Path.Combine(_webRoot.FullName, "iPXE", "autoexec.ipxe")));
            Assert.False(File.Exists(Path.Combine(_webRoot.FullName, "iPXE", "autoexec-legacy.ipxe")));
        }

        /// <summary>
        /// Image folders go under images in the web root, which is the same layout the fixture
        /// uses.
        /// </summary>
        private void Image(string folder, params string[] files) =>
            ProgramFixture.Touch(Path.Combine(_webRoot.FullName, "images", folder), files);

        /// <summary>
        /// Reads the EFI script, then the legacy one. A missing file throws, which fails the test.
        /// </summary>
        private IEnumerable<string> Scripts() =>
            new[] { "autoexec.ipxe", "autoexec-legacy.ipxe" }.Select(f => File.ReadAllText(Path.Combine(_webRoot.FullName, "iPXE", f)));

        /// <summary>Registers the service as Program.cs does, from these settings, and starts it.</summary>
        private async Task StartServiceAsync(bool bootMenu = false, string defaultFolder = "")
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ServerSettings:ServerIP"] = "127.0.0.1",
                ["ServerSettings:HttpPort"] = "8080",
                ["BootSettings:AutoIpxeConfig"] = "true",
                ["BootSettings:BootMenuEnable"] = bootMenu.ToString(),
                ["BootSettings:DefaultFolder"] = defaultFolder,
                ["PathOverrides:WebRootPath"] = _webRoot.FullName,
            }).Build();
            var services = new ServiceCollection()
                .AddLogging()
                .Configure<ServerSettings>(configuration.GetSection("ServerSettings"))
                .Configure<BootSettings>(configuration.GetSection("BootSettings"))
                .Configure<PathOverrides>(configuration.GetSection("PathOverrides"))
                .AddHostedService<AutoIpxeConfigService>()
                .BuildServiceProvider();
            // Only one hosted service is registered, so this resolves AutoIpxeConfigService. Its
            // start is awaited before any test reads the scripts.
            await services.GetRequiredService<IHostedService>().StartAsync(CancellationToken.None);
        }
    }
}
