/*
 * Runs once when the host starts and, when automatic setup is enabled, scans each subfolder of the
 * images folder under the web root and writes two iPXE scripts into the iPXE folder: one for EFI
 * clients, which also runs DHCP, and one for legacy clients. With the boot menu off, the scripts
 * boot one default image directly; with it on, they show a menu with one entry per bootable image.
 * A folder counts as Windows when it holds sources/boot.wim and as Linux when it holds a kernel
 * file, and Windows install media also get a generated wpxe.cmd and winpeshl.ini. Paths are fixed
 * in the constructor, while server IP and HTTP port are read each time a script line is built.
 * Most failures are logged and end the current step rather than throw.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WPXEServer.Models;

namespace WPXEServer.Services
{
    /// <summary>
    /// The host calls StartAsync once at startup, and all generation happens inside that call;
    /// StopAsync has nothing to undo.
    /// </summary>
    public class AutoIpxeConfigService : IHostedService
    {
        private readonly IOptionsMonitor<ServerSettings> _settings;
        /// <summary>
        /// Supplies the AutoIpxeConfig switch, the BootMenuEnable choice and DefaultFolder, each
        /// read through CurrentValue when StartAsync runs.
        /// </summary>
        private readonly IOptionsMonitor<BootSettings> _bootSettings;
        private readonly IOptionsMonitor<PathOverrides> _pathOverrides;
        private readonly ILogger _logger;
        /// <summary>
        /// Absolute or configured web root; iPXE scripts go to its iPXE subfolder and images are
        /// read from its images subfolder.
        /// </summary>
        private readonly string _rootPath;
        private readonly string _imagePath;
        /// <summary>
        /// UNC path written into wpxe.cmd for the net use mapping, with backslashes only.
        /// </summary>
        private readonly string _windowsSharePath;
        /// <summary>
        /// Content of every generated winpeshl.ini; its [LaunchApps] section makes WinPE start
        /// wpxe.cmd from System32 instead of its usual shell.
        /// </summary>
        private readonly string _winpeshl = $"[LaunchApps]{Environment.NewLine}%SYSTEMROOT%\\System32\\wpxe.cmd";

        public AutoIpxeConfigService(
            IOptionsMonitor<ServerSettings> settings,
            IOptionsMonitor<BootSettings> bootSettings,
            IOptionsMonitor<PathOverrides> pathOverrides,
            ILogger<AutoIpxeConfigService> logger)
        {
            _settings = settings;
            _bootSettings = bootSettings;
            _pathOverrides = pathOverrides;
            _logger = logger;

            // The literal value "wwwroot" acts as the default marker and resolves to the folder
            // beside the application binaries; any other value is used as given.
            _rootPath = _pathOverrides.CurrentValue.WebRootPath == "wwwroot"
                ? Path.Combine(AppContext.BaseDirectory, "wwwroot")
                : _pathOverrides.CurrentValue.WebRootPath;

            _imagePath = Path.Combine(_rootPath, "images");
            var share = _pathOverrides.CurrentValue.WebRootPath == "wwwroot" || string.IsNullOrWhiteSpace(_pathOverrides.CurrentValue.NetworkSharePath)
                ? $@"\\{_settings.CurrentValue.ServerIP}\images"
                : _pathOverrides.CurrentValue.NetworkSharePath;
            _windowsSharePath = share.Replace('/', '\\');
        }

        /// <summary>
        /// The work runs synchronously and the method returns an already completed task, so host
        /// startup waits until both scripts are written or a step has logged why it stopped.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // With automatic configuration off, no files are touched and any existing autoexec
            // scripts stay as they are.
            if (!_bootSettings.CurrentValue.AutoIpxeConfig)
            {
                return Task.CompletedTask;
            }

            if (!Directory.Exists(_imagePath))
            {
                _logger.LogError("The folder '{ImagePath}' does not exist.", _imagePath);
                return Task.CompletedTask;
            }

            // Starts empty so that a failed listing leaves a defined value before the early
            // return.
            string[] imageFolders = [];
            try
            {
                // Only the names of the direct subfolders are kept; OfType drops any null that
                // Path.GetFileName could return.
                imageFolders = Directory.GetDirectories(_imagePath)
                                .Select(Path.GetFileName)
                                .OfType<string>()
                                .ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to access directory '{ImagePath}'.", _imagePath);
                return Task.CompletedTask;
            }

            if (imageFolders.Length == 0)
            {
                _logger.LogError("No folders found in directory '{ImagePath}'.", _imagePath);
                return Task.CompletedTask;
            }

            // The single-image branch; the else branch builds the menu over every folder found.
            if (!_bootSettings.CurrentValue.BootMenuEnable)
            {
                string defaultFolder = _bootSettings.CurrentValue.DefaultFolder;
                if (string.IsNullOrWhiteSpace(defaultFolder))
                {
                    // The fallback is the first name in the order Directory.GetDirectories
                    // returned them; the warning is logged only when there was a real choice
                    // between several folders.
                    defaultFolder = imageFolders[0];
                    if (imageFolders.Length > 1)
                    {
                        _logger.LogWarning("'DefaultFolder' not set in 'appsettings.json' and multiple folders detected - Auto-selected '{DefaultFolderName}' as default.", defaultFolder);
                    }

                    SetDefault(defaultFolder);
                    return Task.CompletedTask;
                }

                // Fixes letter-case sensitive input/servers
                string folderName = GetFolderCase(_imagePath, defaultFolder);
                // GetFolderCase returns an empty string when no folder matches, so the configured
                // name is used to build the path that the error message reports.
                string folderPath = Path.Combine(_imagePath, folderName == string.Empty ? defaultFolder : folderName);

                if (Directory.Exists(folderPath))
                {
                    // The on-disk spelling is passed on so the generated URLs match the real
                    // folder name on case-sensitive file systems and servers.
                    SetDefault(folderName);
                }
                else
                {
                    _logger.LogError("'{DefaultFolderPath}' does not exist.", folderPath);
                }
            }
            else
            {
                if (imageFolders.Length <= 0) return Task.CompletedTask;
                SetBootMenu(imageFolders);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds both menu scripts from the folder list. Numbers are handed out in folder order
        /// but only to folders with a known OS type, so the menu is grouped Windows first, then
        /// Linux, while each keeps its number; for folders A (Windows), B (Linux), C (Windows) the
        /// ids are A=1, B=2, C=3 and the menu order is 1, 3, 2.
        /// </summary>
        private void SetBootMenu(string[] bootList)
        {
            var windowsImages = new List<(string folderName, int id)>();
            var linuxImages = new List<(string folderName, int id)>();
            int id = 1;

            foreach (var folder in bootList)
            {
                var osType = DetectOsType(folder);
                if (osType == OsType.Windows)
                {
                    windowsImages.Add((folder, id));
                    id++;
                }
                else if (osType == OsType.Linux)
                {
                    linuxImages.Add((folder, id));
                    id++;
                }
                // Unknown OS types are skipped (not added to either list)
            }

            // Each element is one image's script block, whose first line is its :boot{id} label;
            // images whose files are missing contribute an empty array.
            var ipxeList = new List<string[]>();

            foreach (var (folderName, imageId) in windowsImages)
            {
                ipxeList.Add(BootMenuWindowsAutoexec(folderName, imageId));
            }

            foreach (var (folderName, imageId) in linuxImages)
            {
                ipxeList.Add(BootMenuLinuxAutoexec(folderName, imageId));
            }

            // Images whose boot files are missing get no entry, so the menu lists only those it can boot
            var labels = ipxeList.Select(entry => entry.FirstOrDefault()).ToHashSet();
            // An empty block has no first line, so its image's label is absent from the set and
            // the image is dropped; the ids of the remaining images keep their gaps, which is
            // harmless because menu items and labels use the same ids.
            windowsImages.RemoveAll(image => !labels.Contains($":boot{image.id}"));
            linuxImages.RemoveAll(image => !labels.Contains($":boot{image.id}"));

            // Both scripts share the same entry blocks and differ only in the DHCP section around
            // them.
            var efiAutoexec = BootMenuEfiAutoexec(windowsImages, linuxImages, ipxeList);
            var legacyAutoexec = BootMenuLegacyAutoexec(windowsImages, linuxImages, ipxeList);

            GenerateAutoexec(efiAutoexec, legacyAutoexec);
        }

        private enum OsType
        {
            Unknown,
            Windows,
            Linux
        }

        /// <summary>
        /// Chooses which kernel arguments tell the Linux installer or live system where to fetch
        /// the rest of the image over HTTP.
        /// </summary>
        private enum LinuxDistroType
        {
            Unknown,
            RedHat,        // RHEL, CentOS, Fedora — inst.repo works for install and network
            RedHatLive,    // CentOS/Fedora live — root=live:http://<path>
            Debian,        // Ubuntu/Debian netboot/mini.iso — url=http://<path>
            LiveCD         // Ubuntu/Knoppix/Debian live CD — fetch=, components, union=overlay
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins, so a folder holding both
        /// live/filesystem.squashfs and casper is treated as LiveCD, and one holding LiveOS and
        /// .treeinfo as RedHatLive.
        /// </summary>
        private LinuxDistroType DetectLinuxDistro(string folderName)
        {
            string folderPath = Path.Combine(_imagePath, folderName);

            // Debian-style live CD: live/filesystem.squashfs
            string liveFolder = GetFolderCase(folderPath, "live");
            if (!string.IsNullOrWhiteSpace(liveFolder))
            {
                string livePath = Path.Combine(folderPath, liveFolder);
                string squashfs = GetFileCase(livePath, "filesystem.squashfs");
                if (!string.IsNullOrWhiteSpace(squashfs))
                {
                    return LinuxDistroType.LiveCD;
                }
            }

            // CentOS/Fedora live: LiveOS/squashfs.img (root=live:)
            string liveOSFolder = GetFolderCase(folderPath, "LiveOS");
            // Only the presence of the LiveOS folder is checked; squashfs.img inside it is assumed
            // by the kernel argument built later.
            if (!string.IsNullOrWhiteSpace(liveOSFolder))
            {
                return LinuxDistroType.RedHatLive;
            }

            // RHEL/CentOS/Fedora install media (inst.repo= works for install and network)
            string treeinfo = GetFileCase(folderPath, ".treeinfo");
            string discinfo = GetFileCase(folderPath, ".discinfo");
            if (!string.IsNullOrWhiteSpace(treeinfo) || !string.IsNullOrWhiteSpace(discinfo))
            {
                return LinuxDistroType.RedHat;
            }

            // Ubuntu/Debian casper-style media (netboot url= when no live squashfs)
            string casper = GetFolderCase(folderPath, "casper");
            string debianInstaller = GetFolderCase(folderPath, "debian-installer");
            if (!string.IsNullOrWhiteSpace(casper) || !string.IsNullOrWhiteSpace(debianInstaller))
            {
                return LinuxDistroType.Debian;
            }

            // Could not determine distro type
            return LinuxDistroType.Unknown;
        }

        /// <summary>
        /// Windows is tested first, so a folder holding both sources/boot.wim and a Linux kernel
        /// counts as Windows.
        /// </summary>
        private OsType DetectOsType(string folderName)
        {
            string folderPath = Path.Combine(_imagePath, folderName);

            // Check for Windows: look for "sources" folder with "boot.wim"
            string sourcesFolder = GetFolderCase(folderPath, "sources");
            if (!string.IsNullOrWhiteSpace(sourcesFolder))
            {
                string sourcesPath = Path.Combine(folderPath, sourcesFolder);
                string bootWim = GetFileCase(sourcesPath, "boot.wim");
                if (!string.IsNullOrWhiteSpace(bootWim))
                {
                    return OsType.Windows;
                }
            }

            // Check for Linux: search for vmlinuz* or bzImage* in expected locations
            if (FindLinuxKernel(folderPath, out _))
            {
                return OsType.Linux;
            }

            // Could not determine OS type - will be skipped
            _logger.LogWarning("Could not detect OS type for folder '{FolderName}' - skipping", folderName);
            return OsType.Unknown;
        }

        /// <summary>
        /// Searches in three widening steps and stops at the first hit: the image folder itself,
        /// then five usual subfolders in a fixed order, then every file in the tree. Only the exact
        /// names vmlinuz or bzImage match, ignoring case, so a file such as vmlinuz-6.1 is not
        /// found. The out value is relative to the image folder and uses the on-disk spelling; it
        /// is empty when nothing is found or listing fails.
        /// </summary>
        private bool FindLinuxKernel(string folder, out string kernelPath)
        {
            kernelPath = string.Empty;

            try
            {
                // At this level vmlinuz beats bzImage; in the subfolder step vmlinuz wins only
                // within the same subfolder, since subfolders are visited one after another.
                string kernelFile = GetFileCase(folder, "vmlinuz");
                if (string.IsNullOrWhiteSpace(kernelFile))
                {
                    kernelFile = GetFileCase(folder, "bzImage");
                }

                if (!string.IsNullOrWhiteSpace(kernelFile))
                {
                    kernelPath = kernelFile;
                    return true;
                }

                // images/pxeboot combines into a path with mixed separators on Windows; callers
                // turn the result into a URL by replacing the platform separator with '/'.
                var commonPaths = new[] { "images/pxeboot", "isolinux", "boot", "casper", "live" };
                foreach (var commonPath in commonPaths)
                {
                    string checkPath = Path.Combine(folder, commonPath);
                    if (Directory.Exists(checkPath))
                    {
                        string vmlinuz = GetFileCase(checkPath, "vmlinuz");
                        string bzImage = GetFileCase(checkPath, "bzImage");

                        if (!string.IsNullOrWhiteSpace(vmlinuz))
                        {
                            kernelPath = Path.Combine(commonPath, vmlinuz);
                            return true;
                        }
                        if (!string.IsNullOrWhiteSpace(bzImage))
                        {
                            kernelPath = Path.Combine(commonPath, bzImage);
                            return true;
                        }
                    }
                }

                // The recursive scan only runs when the earlier steps fail; which match it returns
                // depends on enumeration order, and an unreadable subfolder throws, which the
                // catch below turns into a false result.
                var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    if (fileName.Equals("vmlinuz", StringComparison.OrdinalIgnoreCase) ||
                        fileName.Equals("bzImage", StringComparison.OrdinalIgnoreCase))
                    {
                        kernelPath = Path.GetRelativePath(folder, file);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error searching for Linux kernel in '{Folder}'", folder);
            }

            return false;
        }

        /// <summary>
        /// Same three-step search as FindLinuxKernel, for initrd.img, then initrd, then initramfs,
        /// each matched by exact name ignoring case; the relative path is returned through
        /// initrdPath.
        /// </summary>
        private bool FindLinuxInitrd(string folder, out string initrdPath)
        {
            initrdPath = string.Empty;

            try
            {
                string initrdFile = GetFileCase(folder, "initrd.img");
                if (string.IsNullOrWhiteSpace(initrdFile))
                {
                    initrdFile = GetFileCase(folder, "initrd");
                }
                if (string.IsNullOrWhiteSpace(initrdFile))
                {
                    initrdFile = GetFileCase(folder, "initramfs");
                }

                if (!string.IsNullOrWhiteSpace(initrdFile))
                {
                    initrdPath = initrdFile;
                    return true;
                }

                // Within one subfolder the preference order is initrd.img, initrd, initramfs; a
                // match in an earlier subfolder wins over a better name in a later one.
                var commonPaths = new[] { "images/pxeboot", "isolinux", "boot", "casper", "live" };
                foreach (var commonPath in commonPaths)
                {
                    string checkPath = Path.Combine(folder, commonPath);
                    if (Directory.Exists(checkPath))
                    {
                        string initrdImg = GetFileCase(checkPath, "initrd.img");
                        string initrd = GetFileCase(checkPath, "initrd");
                        string initramfs = GetFileCase(checkPath, "initramfs");

                        if (!string.IsNullOrWhiteSpace(initrdImg))
                        {
                            initrdPath = Path.Combine(commonPath, initrdImg);
                            return true;
                        }
                        if (!string.IsNullOrWhiteSpace(initrd))
                        {
                            initrdPath = Path.Combine(commonPath, initrd);
                            return true;
                        }
                        if (!string.IsNullOrWhiteSpace(initramfs))
                        {
                            initrdPath = Path.Combine(commonPath, initramfs);
                            return true;
                        }
                    }
                }

                var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    if (fileName.Equals("initrd.img", StringComparison.OrdinalIgnoreCase) ||
                        fileName.Equals("initrd", StringComparison.OrdinalIgnoreCase) ||
                        fileName.Equals("initramfs", StringComparison.OrdinalIgnoreCase))
                    {
                        initrdPath = Path.GetRelativePath(folder, file);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error searching for Linux initrd in '{Folder}'", folder);
            }

            return false;
        }

        /// <summary>
        /// Returns one menu block: label, kernel, initrd and boot lines plus a blank separator. An
        /// empty array means the image cannot be booted, which SetBootMenu uses to leave it out of
        /// the menu.
        /// </summary>
        private string[] BootMenuLinuxAutoexec(string folderName, int id)
        {
            string folderPath = Path.Combine(_imagePath, folderName);

            // Both files must be found; if the kernel lookup fails, the initrd lookup does not
            // run.
            if (!FindLinuxKernel(folderPath, out string kernelPath) || !FindLinuxInitrd(folderPath, out string initrdPath))
            {
                _logger.LogWarning("Required Linux boot files not found in {ImageFolder}", folderPath);
                return [];
            }

            string fullIp = $"{_settings.CurrentValue.ServerIP}:{_settings.CurrentValue.HttpPort}";
            // Escapes the folder name for the URL, e.g. "Fedora 40" becomes Fedora%2040; the
            // kernel and initrd paths below are not escaped, only their separators changed.
            string safeFolder = Uri.EscapeDataString(folderName);
            string kernelUrl = kernelPath.Replace(Path.DirectorySeparatorChar, '/');
            string initrdUrl = initrdPath.Replace(Path.DirectorySeparatorChar, '/');

            LinuxDistroType distroType = DetectLinuxDistro(folderName);
            // An unrecognised distro gets no arguments, which leaves the kernel booting without
            // any location for the rest of the image.
            string kernelArgs = distroType switch
            {
                LinuxDistroType.RedHat => "inst.repo=http://" + fullIp + "/images/" + safeFolder,
                LinuxDistroType.RedHatLive => $"root=live:http://{fullIp}/images/{safeFolder}/LiveOS/squashfs.img ro rd.live.image rd.networking=1",
                LinuxDistroType.LiveCD => $"fetch=http://{fullIp}/images/{safeFolder}/live/filesystem.squashfs boot=live config components union=overlay username=user",
                LinuxDistroType.Debian => "url=http://" + fullIp + "/images/" + safeFolder,
                _ => ""
            };
            // The label must match the item id written by the menu builders, because the menu
            // jumps to the label named by the chosen item.
            return
            [
                $":boot{id}",
                $"kernel http://{fullIp}/images/{safeFolder}/{kernelUrl} {kernelArgs} || goto failed",
                $"initrd http://{fullIp}/images/{safeFolder}/{initrdUrl} || goto failed",
                "boot || goto failed",
                ""
            ];
        }

        /// <summary>
        /// Uses the same detection as the menu path; a folder of unknown type writes no scripts and
        /// leaves the old ones in place.
        /// </summary>
        private void SetDefault(string folderName)
        {
            OsType osType = DetectOsType(folderName);

            if (osType == OsType.Windows)
            {
                SetDefaultWindows(folderName);
            }
            else if (osType == OsType.Linux)
            {
                SetDefaultLinux(folderName);
            }
            else
            {
                _logger.LogWarning("Cannot set default for unknown OS type in folder '{FolderName}'", folderName);
            }
        }

        /// <summary>
        /// Builds the same kernel and initrd lines as BootMenuLinuxAutoexec and wraps them in
        /// standalone scripts instead of a menu.
        /// </summary>
        private void SetDefaultLinux(string folderName)
        {
            string folderPath = Path.Combine(_imagePath, folderName);

            if (!FindLinuxKernel(folderPath, out string kernelPath) || !FindLinuxInitrd(folderPath, out string initrdPath))
            {
                _logger.LogWarning("Required Linux boot files not found in {ImageFolder}", folderPath);
                return;
            }

            string fullIp = $"{_settings.CurrentValue.ServerIP}:{_settings.CurrentValue.HttpPort}";
            string safeFolder = Uri.EscapeDataString(folderName);
            string kernelUrl = kernelPath.Replace(Path.DirectorySeparatorChar, '/');
            string initrdUrl = initrdPath.Replace(Path.DirectorySeparatorChar, '/');

            LinuxDistroType distroType = DetectLinuxDistro(folderName);
            string kernelArgs = distroType switch
            {
                LinuxDistroType.RedHat => "inst.repo=http://" + fullIp + "/images/" + safeFolder,
                LinuxDistroType.RedHatLive => $"root=live:http://{fullIp}/images/{safeFolder}/LiveOS/squashfs.img ro rd.live.image rd.networking=1",
                LinuxDistroType.LiveCD => $"fetch=http://{fullIp}/images/{safeFolder}/live/filesystem.squashfs boot=live config components union=overlay username=user",
                LinuxDistroType.Debian => "url=http://" + fullIp + "/images/" + safeFolder,
                _ => ""
            };

            // The EFI script loops on DHCP every 5 seconds until it gets an address, then boots;
            // any failing command jumps to :failed, which frees loaded images and retries after a
            // key press or 10000 ms.
            var efiAutoexec = new[]
            {
                "#!ipxe",
                "",
                ":dhcp",
                "# Configure network via DHCP",
                "dhcp || goto dhcp_failed",
                "",
                ":retry_Http",
                "# Boot Linux directly",
                $"kernel http://{fullIp}/images/{safeFolder}/{kernelUrl} {kernelArgs} || goto failed",
                $"initrd http://{fullIp}/images/{safeFolder}/{initrdUrl} || goto failed",
                "boot || goto failed",
                "",
                ":dhcp_failed",
                "echo DHCP failed, retrying in 5 seconds...",
                "sleep 5",
                "goto dhcp",
                "",
                ":failed",
                "echo Boot failed!",
                "imgfree",
                "echo Press any key to retry or wait 10 seconds...",
                "prompt --timeout 10000",
                "goto retry_Http"
            };

            // Same boot and retry flow as the EFI script without the DHCP step.
            var legacyAutoexec = new[]
            {
                "#!ipxe",
                "",
                ":retry_Http",
                "# Boot Linux directly",
                $"kernel http://{fullIp}/images/{safeFolder}/{kernelUrl} {kernelArgs} || goto failed",
                $"initrd http://{fullIp}/images/{safeFolder}/{initrdUrl} || goto failed",
                "boot || goto failed",
                "",
                ":failed",
                "echo Boot failed!",
                "imgfree",
                "echo Press any key to retry or wait 10 seconds...",
                "prompt --timeout 10000",
                "goto retry_Http"
            };

            GenerateAutoexec(efiAutoexec, legacyAutoexec);
        }

        // Boot menu
        private static string[] BootMenuEfiAutoexec(
            List<(string folderName, int id)> windowsImages,
            List<(string folderName, int id)> linuxImages,
            List<string[]> ipxeList)
        {
            // Opens with DHCP configuration, retried every 5 seconds through :dhcp_failed, before
            // the menu.
            var lines = new List<string>
            {
                "#!ipxe",
                "",
                ":dhcp",
                "# Configure network via DHCP",
                "dhcp || goto dhcp_failed",
                "",
                ":menu",
                "menu WPXE Boot Menu - Choose an OS",
                ""
            };

            foreach (var (folderName, imageId) in windowsImages)
            {
                lines.Add($"item boot{imageId} [Windows] {folderName}");
            }

            foreach (var (folderName, imageId) in linuxImages)
            {
                lines.Add($"item boot{imageId} [Linux] {folderName}");
            }
            
            // The default item is the first Windows image, else the first Linux image; with no
            // bootable image it falls back to id 1, which no item then carries.
            int defaultImageId = windowsImages.Count > 0 ? windowsImages[0].id :
                                 linuxImages.Count > 0 ? linuxImages[0].id : 1;

            // choose stores the picked item name, e.g. boot3, in the variable selected, and goto
            // ${selected} jumps to :boot3; the string is not a C# interpolation, so ${selected}
            // reaches iPXE unchanged. Escape jumps to :cancel.
            lines.AddRange(
            [
                $"choose --default boot{defaultImageId} selected || goto cancel",
                "goto ${selected}",
                "",
            ]);

            // The entry blocks are flattened in list order, Windows blocks first, each ending with
            // its blank line.
            lines.AddRange(ipxeList.SelectMany(x => x));

            // A failed boot step returns to the menu after a key press instead of retrying the
            // same image.
            lines.AddRange(
            [
                ":cancel",
                "echo ESC pressed – dropping to shell",
                "shell",
                "",
                ":dhcp_failed",
                "echo DHCP failed, retrying in 5 seconds...",
                "sleep 5",
                "goto dhcp",
                "",
                ":failed",
                "echo Boot failed!",
                "imgfree",
                "echo Press any key to go back to menu...",
                "prompt",
                "goto menu"
            ]);

            return [.. lines];
        }

        private static string[] BootMenuLegacyAutoexec(
            List<(string folderName, int id)> windowsImages,
            List<(string folderName, int id)> linuxImages,
            List<string[]> ipxeList)
        {
            // Same menu as the EFI version minus the DHCP label, its retry section and the dhcp
            // command.
            var lines = new List<string>
            {
                "#!ipxe",
                "",
                ":menu",
                "menu WPXE Boot Menu - Choose an OS",
                ""
            };

            foreach (var (folderName, imageId) in windowsImages)
            {
                lines.Add($"item boot{imageId} [Windows] {folderName}");
            }

            foreach (var (folderName, imageId) in linuxImages)
            {
                lines.Add($"item boot{imageId} [Linux] {folderName}");
            }
            
            int defaultImageId = windowsImages.Count > 0 ? windowsImages[0].id :
                                 linuxImages.Count > 0 ? linuxImages[0].id : 1;

            lines.AddRange(
            [
                $"choose --default boot{defaultImageId} selected || goto cancel",
                "goto ${selected}",
                "",
            ]);

            lines.AddRange(ipxeList.SelectMany(x => x));

            lines.AddRange(
            [
                ":cancel",
                "echo ESC pressed – dropping to shell",
                "shell",
                "",
                ":failed",
                "echo Boot failed!",
                "imgfree",
                "echo Press any key to go back to menu...",
                "prompt",
                "goto menu"
            ]);

            return [.. lines];
        }

        /// <summary>
        /// Returns the real on-disk name of the first direct subfolder whose name matches ignoring
        /// case, or an empty string when none matches or the listing throws, e.g. a missing path;
        /// callers treat empty as not found.
        /// </summary>
        private string GetFolderCase(string path, string folder)
        {
            try
            {
                return (new DirectoryInfo(path)
                .EnumerateDirectories()
                .FirstOrDefault(d => d.Name.Equals(folder, StringComparison.OrdinalIgnoreCase))
                ?.Name) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking folder case for '{Folder}' in '{Path}'", folder, path);
                return string.Empty;
            }
        }

        /// <summary>
        /// File counterpart of GetFolderCase: the first direct file whose name matches ignoring
        /// case, with its real spelling, or an empty string on no match or error.
        /// </summary>
        private string GetFileCase(string path, string fileName)
        {
            try
            {
                return (new DirectoryInfo(path)
                .EnumerateFiles()
                .FirstOrDefault(f => f.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                ?.Name) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking file case for '{FileName}' in '{Path}'", fileName, path);
                return string.Empty;
            }
        }

        // Boot menu entry for Windows
        private string[] BootMenuWindowsAutoexec(string folderName, int id)
        {
            // Needs both the sources and boot folders, then BCD, boot.sdi and boot.wim inside
            // them; any one missing returns an empty block so the image is left out of the menu.
            string folderPath = Path.Combine(_imagePath, folderName);
            string sources = GetFolderCase(folderPath, "sources");
            string boot = GetFolderCase(folderPath, "boot");

            if (string.IsNullOrWhiteSpace(sources) || string.IsNullOrWhiteSpace(boot))
            {
                _logger.LogWarning("Required folders not found in {ImageFolder}", folderPath);
                return [];
            }

            string sourcesPath = Path.Combine(folderPath, sources);
            string bootPath = Path.Combine(folderPath, boot);

            // An install.esd or install.wim marks full install media; install.esd is preferred
            // when both exist.
            string installEsd = GetFileCase(sourcesPath, "install.esd");
            string installWim = GetFileCase(sourcesPath, "install.wim");
            bool hasInstallEsd = !string.IsNullOrWhiteSpace(installEsd);
            bool hasInstallWim = !string.IsNullOrWhiteSpace(installWim);

            string bcd = GetFileCase(bootPath, "bcd");
            string sdi = GetFileCase(bootPath, "boot.sdi");
            string wim = GetFileCase(sourcesPath, "boot.wim");

            // Checks if bootfiles exist
            if (string.IsNullOrWhiteSpace(bcd) || string.IsNullOrWhiteSpace(sdi) || string.IsNullOrWhiteSpace(wim))
            {
                _logger.LogWarning("Required boot files not found in {ImageFolder}", folderPath);
                return [];
            }

            string fullIp = $"{_settings.CurrentValue.ServerIP}:{_settings.CurrentValue.HttpPort}";
            string safeFolder = Uri.EscapeDataString(folderName);
            // Each path part is escaped separately so the '/' separators between them stay
            // literal.
            string safeBoot = Uri.EscapeDataString(boot);
            string safeSources = Uri.EscapeDataString(sources);

            // Auto login scripts & WinPESHL
            string[] extraFiles;
            // Install media get the two generated files loaded into the ramdisk so WinPE runs
            // wpxe.cmd; the files are written now, during menu generation, and a write failure is
            // logged while the entry is still added.
            if (hasInstallEsd || hasInstallWim)
            {
                extraFiles =
                [
                    $"initrd http://{fullIp}/images/{safeFolder}/wpxe/winpeshl.ini || goto failed",
                    $"initrd http://{fullIp}/images/{safeFolder}/wpxe/wpxe.cmd || goto failed"
                ];
                try
                {
                    BuildWpxe(folderName, hasInstallEsd ? installEsd : installWim);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error building WPXE");
                }
            }
            else
            {
                // Plain WinPE images instead load every file from an extrafiles folder, if
                // present; these lines carry no goto failed, so a failed download does not stop
                // the boot.
                extraFiles = [];
                string extraFilesFolder = GetFolderCase(folderPath, "extrafiles");
                if (!string.IsNullOrWhiteSpace(extraFilesFolder))
                {
                    string extrafilesPath = Path.Combine(folderPath, extraFilesFolder);
                    string safeExtraFolder = Uri.EscapeDataString(extraFilesFolder);
                    extraFiles = Directory.EnumerateFiles(extrafilesPath)
                        .Select(Path.GetFileName)
                        .Where(f => !string.IsNullOrWhiteSpace(f))
                        .Select(f => $"initrd http://{fullIp}/images/{safeFolder}/{safeExtraFolder}/{Uri.EscapeDataString(f!)}")
                        .ToArray();
                }
            }

            // wimboot is fetched as the kernel from the web root's iPXE folder; the trailing word
            // on each initrd line is the name the file is given for wimboot, independent of its
            // on-disk spelling.
            return
            [
                // boot{id} entry, checks server IP for wimboot files
                $":boot{id}",
                "kernel http://" + fullIp + "/iPXE/wimboot || goto failed",
                
                ..extraFiles,
                // Boot Files
                $"initrd http://{fullIp}/images/{safeFolder}/{safeBoot}/{Uri.EscapeDataString(bcd)} BCD || goto failed",
                $"initrd http://{fullIp}/images/{safeFolder}/{safeBoot}/{Uri.EscapeDataString(sdi)} boot.sdi || goto failed",
                $"initrd http://{fullIp}/images/{safeFolder}/{safeSources}/{Uri.EscapeDataString(wim)} boot.wim || goto failed",
                "boot || goto failed",
                "",
            ];
        }

        /// <summary>
        /// Picks between install media and a plain WinPE image by the same install.esd/install.wim
        /// test as the menu; unlike the menu path, it does not check that the boot files exist and
        /// falls back to their usual names.
        /// </summary>
        private void SetDefaultWindows(string folderName)
        {
            string folderPath = Path.Combine(_imagePath, folderName);
            string sources = GetFolderCase(folderPath, "sources");
            string boot = GetFolderCase(folderPath, "boot");

            if (string.IsNullOrWhiteSpace(sources) || string.IsNullOrWhiteSpace(boot))
            {
                _logger.LogWarning("Required folders not found for {FolderName}", folderName);
                return;
            }

            string sourcesFolder = Path.Combine(folderPath, sources);
            string installEsd = GetFileCase(sourcesFolder, "install.esd");
            string installWim = GetFileCase(sourcesFolder, "install.wim");
            bool hasInstallEsd = !string.IsNullOrWhiteSpace(installEsd);
            bool hasInstallWim = !string.IsNullOrWhiteSpace(installWim);

            if (hasInstallEsd || hasInstallWim)
            {
                SetDefaultWindowsInstall(folderName, hasInstallEsd ? installEsd : installWim, boot, sources);
            }
            else
            {
                SetDefaultWinPE(folderName, boot, sources);
            }
        }

        /// <summary>
        /// Unlike the menu path, an exception from BuildWpxe is not caught here, so it leaves this
        /// method before any autoexec is written.
        /// </summary>
        private void SetDefaultWindowsInstall(string folderName, string install, string bootFolder, string sourcesFolder)
        {
            string safeFolder = Uri.EscapeDataString(folderName);
            var fullIp = $"{_settings.CurrentValue.ServerIP}:{_settings.CurrentValue.HttpPort}";

            string[] extraFiles =
            [
                $"initrd http://{fullIp}/images/{safeFolder}/wpxe/winpeshl.ini || goto failed",
                $"initrd http://{fullIp}/images/{safeFolder}/wpxe/wpxe.cmd || goto failed"
            ];

            // Save WPXE files
            BuildWpxe(folderName, install);

            // Rest of Autoexec.ipxe
            BuildDefaultIpxe(fullIp, extraFiles, safeFolder, bootFolder, sourcesFolder);
        }

        // Builds WPXE files
        private void BuildWpxe(string folderName, string install)
        {
            // When WPXE_USERNAME is set, the mapping runs without prompts; the password falls back
            // to "*", which makes net use ask for it, e.g. username admin and no password give "
            // /user:admin *".
            string? username = Environment.GetEnvironmentVariable("WPXE_USERNAME");
            string? password = Environment.GetEnvironmentVariable("WPXE_PASSWORD");

            string login = string.Empty;
            if (!string.IsNullOrWhiteSpace(username))
            {
                login = " /user:" + username;
                login += " " + (string.IsNullOrWhiteSpace(password) ? "*" : password);
            }

            // Without a username the manual script asks for the username at boot time and the
            // password through net use.
            string wpxe = !string.IsNullOrWhiteSpace(login)
                ? WpxeScriptAutoLog(_settings.CurrentValue.ServerIP, _windowsSharePath, folderName, login, install)
                : WpxeScriptManual(_settings.CurrentValue.ServerIP, _windowsSharePath, folderName, install);

            // Files go to images/<folder>/wpxe, the path the initrd lines fetch, and are
            // overwritten on every run.
            string folderRamdiskPath = Path.Combine(_imagePath, folderName, "wpxe");
            string wpxeFilePath = Path.Combine(folderRamdiskPath, "wpxe.cmd");
            string winpeshlFilePath = Path.Combine(folderRamdiskPath, "winpeshl.ini");

            try
            {
                if (!Directory.Exists(folderRamdiskPath))
                {
                    Directory.CreateDirectory(folderRamdiskPath);
                }

                File.WriteAllText(wpxeFilePath, wpxe);
                File.WriteAllText(winpeshlFilePath, _winpeshl);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error for saving file '{Path}'", folderName);
            }
        }

        /// <summary>
        /// Produces wpxe.cmd: starts networking, pings the server once per loop with about one
        /// second between tries until the output contains "Reply from", maps the share as Z: with
        /// the given login, retrying after a key press on failure, then starts setup with the
        /// install image on the share. The raw string's indentation up to the closing quotes is
        /// removed, so the script lines start at column zero.
        /// </summary>
        private static string WpxeScriptAutoLog(string serverIp, string sharePath, string folderName, string login, string install)
        {
            return
            $"""
            @echo off
            echo ==================================================
            echo                WPXE Setup Script
            echo ==================================================
            echo.
            echo Initializing network...
            wpeinit -waitfornetwork >nul

            :pingloop
            ping -n 1 {serverIp} | find "Reply from" >nul && goto share
            ping -n 2 127.0.0.1 >nul
            goto pingloop

            :share
            echo.
            echo --- Mapping network share ---
            net use Z: "{sharePath}"{login}
            if errorlevel 1 (
                echo Press any key to retry...
                pause >nul
                goto share
            )

            X:\sources\setup.exe /InstallFrom:"Z:\{folderName}\Sources\{install}" >nul
            """;
        }

        /// <summary>
        /// Same script as WpxeScriptAutoLog except that the username is typed at the prompt into
        /// %USERNAME% and net use prompts for the password.
        /// </summary>
        private static string WpxeScriptManual(string serverIp, string sharePath, string folderName, string install)
        {
            return
            $"""
            @echo off
            echo ==================================================
            echo                WPXE Setup Script
            echo ==================================================
            echo.
            echo Initializing network...
            wpeinit -waitfornetwork >nul

            :pingloop
            ping -n 1 {serverIp} | find "Reply from" >nul && goto share
            ping -n 2 127.0.0.1 >nul
            goto pingloop

            :share
            echo.
            echo --- Mapping network share ---
            set /p USERNAME=Type the username for {sharePath}: 

            net use Z: "{sharePath}" /user:"%USERNAME%" *
            if errorlevel 1 (
                echo Press any key to retry...
                pause >nul
                goto share
            )

            X:\sources\setup.exe /InstallFrom:"Z:\{folderName}\Sources\{install}" >nul
            """;
        }

        /// <summary>
        /// Builds a direct WinPE boot with every file from the extrafiles folder, if any, loaded as
        /// an extra initrd line.
        /// </summary>
        private void SetDefaultWinPE(string folderName, string bootFolder, string sourcesFolder)
        {
            string folderPath = Path.Combine(_imagePath, folderName);
            string extraFilesFolder = GetFolderCase(folderPath, "extrafiles");
            // With no extrafiles folder the last part is empty and the path is just the image
            // folder; the check below keeps it from being listed.
            string extraFilesPath = Path.Combine(_imagePath, folderName, extraFilesFolder);
            string[] extraFiles = [];

            try
            {
                if (extraFilesFolder != string.Empty)
                {
                    extraFiles = Directory.EnumerateFiles(extraFilesPath)
                        .Select(Path.GetFileName)
                        .OfType<string>()
                        .ToArray();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not read extra files from '{Path}'", extraFilesPath);
            }

            var fullIp = $"{_settings.CurrentValue.ServerIP}:{_settings.CurrentValue.HttpPort}";

            string safeFolder = Uri.EscapeDataString(folderName);

            // Each file name is escaped for the URL and lines without a usable name are dropped;
            // the folder name itself is inserted as found on disk.
            if (extraFiles.Length != 0)
            {
                extraFiles =
                [
                    .. extraFiles
                        .Where(f => !string.IsNullOrWhiteSpace(f))
                        .Select(f => $"initrd http://{fullIp}/images/{safeFolder}/{extraFilesFolder}/{Uri.EscapeDataString(f!)}"),
                ];
            }

            BuildDefaultIpxe(fullIp, extraFiles, safeFolder, bootFolder, sourcesFolder);
        }

        /// <summary>
        /// Shared tail of both direct Windows boots: resolves the boot file names and writes the
        /// EFI and legacy scripts.
        /// </summary>
        private void BuildDefaultIpxe(string fullIp, string[] extraFiles, string safeFolder, string bootFolder, string sourcesFolder)
        {
            // Fixes letter-case sensitive servers, as the boot menu does; a missing file keeps its usual name
            string folderPath = Path.Combine(_imagePath, Uri.UnescapeDataString(safeFolder));
            // Returns the escaped on-disk name when the file is found, else the escaped usual
            // name, e.g. a file stored as BCD gives BCD and a missing one gives bcd.
            string FileCase(string folder, string fileName) =>
                Uri.EscapeDataString(GetFileCase(Path.Combine(folderPath, folder), fileName) is { Length: > 0 } name ? name : fileName);
            string bcd = FileCase(bootFolder, "bcd");
            string sdi = FileCase(bootFolder, "boot.sdi");
            string wim = FileCase(sourcesFolder, "boot.wim");

            string[] efiAutoexec = EfiAutoexec(fullIp, extraFiles, safeFolder, bootFolder, sourcesFolder, bcd, sdi, wim);
            string[] legacyAutoexec = LegacyAutoexec(fullIp, extraFiles, safeFolder, bootFolder, sourcesFolder, bcd, sdi, wim);

            GenerateAutoexec(efiAutoexec, legacyAutoexec);
        }

        /// <summary>
        /// Both scripts are written to the web root's iPXE folder under fixed names, replacing
        /// earlier ones; a missing folder or failed write is logged and leaves generation without
        /// scripts rather than stopping the host.
        /// </summary>
        private void GenerateAutoexec(string[] efiAutoexec, string[] legacyAutoexec)
        {
            try
            {
                string folderPath = Path.Combine(_rootPath, "iPXE");
                string absolutePath = Path.GetFullPath(folderPath);

                string efiFile = Path.Combine(absolutePath, "autoexec.ipxe");
                string legacyFile = Path.Combine(absolutePath, "autoexec-legacy.ipxe");

                // Lines are joined with the platform line ending, so the files use CRLF when
                // generated on Windows and LF elsewhere.
                string efi = string.Join(Environment.NewLine, efiAutoexec);
                string leg = string.Join(Environment.NewLine, legacyAutoexec);

                File.WriteAllText(efiFile, efi);
                File.WriteAllText(legacyFile, leg);

                if (_pathOverrides.CurrentValue.WebRootPath == "wwwroot")
                {
                    _logger.LogInformation("Using default WebRoot: {RootPath}", Path.GetFullPath(_rootPath));
                }
                else
                {
                    _logger.LogInformation("Using WebRoot Path override: {RootPath}", Path.GetFullPath(_rootPath));
                }

                _logger.LogInformation("Using Windows network share path: {WindowsPath}", _windowsSharePath);
                _logger.LogInformation("Generated autoexec.ipxe/autoexec-legacy.ipxe at {Path}.", absolutePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate autoexec.ipxe/autoexec-legacy.ipxe");
            }
        }

        /// <summary>
        /// Direct Windows boot for EFI: DHCP with retry, wimboot, the extra initrd lines, then BCD,
        /// boot.sdi and boot.wim, and a failure loop that frees images and retries after a key
        /// press or 10 seconds.
        /// </summary>
        private static string[] EfiAutoexec(string fullIp, string[] extraFiles, string safeFolder, string bootFolder, string sourcesFolder, string bcd, string sdi, string wim)
        {
            var lines = new List<string>
            {
                "#!ipxe",
                "",
                ":dhcp",
                "# Configure network via DHCP",
                "dhcp || goto dhcp_failed",
                "",
                ":retry_Http",
                "# Boot Windows directly",
                "kernel http://" + fullIp + "/iPXE/wimboot || goto failed"
            };

            lines.AddRange(extraFiles);
            lines.Add($"initrd http://{fullIp}/images/{safeFolder}/{bootFolder}/{bcd} BCD || goto failed");
            lines.Add($"initrd http://{fullIp}/images/{safeFolder}/{bootFolder}/{sdi} boot.sdi || goto failed");
            lines.Add($"initrd http://{fullIp}/images/{safeFolder}/{sourcesFolder}/{wim} boot.wim || goto failed");
            lines.Add("boot || goto failed");
            lines.Add("");
            lines.Add(":dhcp_failed");
            lines.Add("echo DHCP failed, retrying in 5 seconds...");
            lines.Add("sleep 5");
            lines.Add("goto dhcp");
            lines.Add("");
            lines.Add(":failed");
            lines.Add("echo Boot failed!");
            lines.Add("imgfree");
            lines.Add("echo Press any key to retry or wait 10 seconds...");
            lines.Add("prompt --timeout 10000");
            lines.Add("goto retry_Http");

            return [.. lines];
        }

        /// <summary>
        /// Same as EfiAutoexec without the DHCP step and its retry section.
        /// </summary>
        private static string[] LegacyAutoexec(string fullIp, string[] extraFiles, string safeFolder, string bootFolder, string sourcesFolder, string bcd, string sdi, string wim)
        {
            var lines = new List<string>
            {
                "#!ipxe",
                "",
                ":retry_Http",
                "# Boot Windows directly",
                "kernel http://" + fullIp + "/iPXE/wimboot || goto failed",
            };

            lines.AddRange(extraFiles);
            lines.Add($"initrd http://{fullIp}/images/{safeFolder}/{bootFolder}/{bcd} BCD || goto failed");
            lines.Add($"initrd http://{fullIp}/images/{safeFolder}/{bootFolder}/{sdi} boot.sdi || goto failed");
            lines.Add($"initrd http://{fullIp}/images/{safeFolder}/{sourcesFolder}/{wim} boot.wim || goto failed");
            lines.Add("boot || goto failed");
            lines.Add("");
            lines.Add(":failed");
            lines.Add("echo Boot failed!");
            lines.Add("imgfree");
            lines.Add("echo Press any key to retry or wait 10 seconds...");
            lines.Add("prompt --timeout 10000");
            lines.Add("goto retry_Http");

            return [.. lines];
        }

        /// <summary>
        /// All work ends in StartAsync, so there is nothing to stop.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
