namespace MilaTix
{
    public class VersionInfo
    {
        /// <summary>
        /// Each property starts as an empty string, not null.
        /// </summary>
        public string Version { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string Changelog { get; set; } = "";
    }
}
