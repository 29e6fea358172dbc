using System.Text.Json;
using System.Security.Cryptography;

namespace MilaTix
{
    /// <summary>
    /// Serialized user settings; each initializer is the value used when a property is absent.
    /// </summary>
    public class LauncherSettings
    {
        public bool RememberMe { get; set; } = false;
        public string GamePath { get; set; } = @"C:\Games\DalveZo";
        public string Cs16Path { get; set; } = "";
        public string Nickname { get; set; } = "";
        
        // Дизайн и настройки фона
        public string BackgroundColor { get; set; } = "#121216"; // Темный холодный фон
        public string AccentColor { get; set; } = "#00A88F";     // Изумрудный бирюзовый цвет DalveZo
        public string TextColor { get; set; } = "#FFFFFF";
        
        // Настройки интро и озвучки
        public bool IntroSoundEnabled { get; set; } = true;
        /// <summary>
        /// Volume is on a 0.0–1.0 scale, so 0.75 means three quarters.
        /// </summary>
        public double ClickSoundVolume { get; set; } = 0.75;
        
        // Размер окна лаунчера (User Zoom)
        public double WindowScale { get; set; } = 1.0;
        /// <summary>
        /// Localization only recognises "en" and "uk"; any other value, this default included,
        /// leaves the Russian text unchanged.
        /// </summary>
        public string Language { get; set; } = "ru";
}
}
