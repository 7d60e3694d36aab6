/*
 * Deserialized form of the update manifest JSON: newest version and page address.
 */
namespace cydetra.Update.Models
{
    public class UpdateManifest
    {
        public string? LatestVersion { get; set; }
        public string? UpdatePageUrl { get; set; }
    }
}
