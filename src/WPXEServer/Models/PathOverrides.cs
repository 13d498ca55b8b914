/*
 * Folder paths bound from configuration; each stays empty unless set.
 */
namespace WPXEServer.Models
{
    public class PathOverrides
    {
        public string WebRootPath { get; set; } = string.Empty;
        public string NetworkSharePath { get; set; } = string.Empty;
    }
}
