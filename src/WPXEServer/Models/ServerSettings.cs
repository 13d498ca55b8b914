/*
 * Server settings bound from configuration. Version is compared with the release feed's tag and
 * sent in the user agent.
 */
namespace WPXEServer.Models
{
    public class ServerSettings
    {
        public const string Version = "1.0.0";

        public string ServerIP { get; set; } = string.Empty;
        public int HttpPort { get; set; }
        public bool AddNullTerminatorToBootfile { get; set; }
        public bool UseLightEFIBoot { get; set; }
        public string UpdateCheckUrl { get; set; } = string.Empty;
    }
}
