using System.Text.Json.Serialization;

namespace MilaTix
{
    // ---- класс GameConfig с сопоставлением JSON-полей ----
    public class GameConfig
    {
        [JsonPropertyName("serverId")]
        public string ServerId { get; set; } = "namalsk";

        [JsonPropertyName("map")]
        public string Map { get; set; } = "Namalsk";

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = "Namalsk Stalker PVE+PVP";

        [JsonPropertyName("serverIp")]
        public string ServerIp { get; set; } = "127.0.0.1";

        /// <summary>
        /// The port is kept as a string, matching the JSON field type.
        /// </summary>
        [JsonPropertyName("serverPort")]
        public string ServerPort { get; set; } = "2302";

        [JsonPropertyName("mods")]
        public string[] Mods { get; set; } = System.Array.Empty<string>();

        [JsonPropertyName("extraArguments")]
        public string ExtraArguments { get; set; } = string.Empty;
    }
}
