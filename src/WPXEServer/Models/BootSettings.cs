/*
 * Boot options bound from the BootSettings configuration section.
 */
namespace WPXEServer.Models
{
    public class BootSettings
    {
        public bool AutoIpxeConfig { get; set; }
        public bool BootMenuEnable { get; set; }
        public string DefaultFolder { get; set; } = string.Empty;
    }
}
