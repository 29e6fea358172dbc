/*
 * Appends timestamped lines to launcher.log in a Logs folder under the user's roaming application
 * data, after Sanitize masks secrets and personal data. Write swallows every exception, so a
 * logging failure never reaches the caller.
 */
using System;
using System.IO;

namespace MilaTix
{
    public static class Logger
    {
        public static string LogDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalveZo Launcher",
            "Logs");

        public static string LogFilePath => Path.Combine(LogDirectory, "launcher.log");

        public static void Write(string message)
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, so calling it on every
                // write recreates the folder if it is deleted while running.
                Directory.CreateDirectory(LogDirectory);
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Sanitize(message)}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, line);
            }
            catch
            {
                // Logging must never block launcher work.
            }
        }

        private static string Sanitize(string message)
        {
            // Masks the value after a key word and a colon or equals sign, up to the next comma,
            // semicolon or space; e.g. password: abc123, ok becomes password=[скрыто], ok.
            string sanitized = System.Text.RegularExpressions.Regex.Replace(
                message ?? string.Empty,
                @"(?i)(password|passwd|pass|пароль|secret|api[_-]?key|connectionstring)\s*[:=]\s*[^,; ]+",
                "$1=[скрыто]");
            // The separator is optional here, e.g. Authorization: Bearer xyz becomes
            // Authorization: Bearer=[скрыто].
            sanitized = System.Text.RegularExpressions.Regex.Replace(
                sanitized,
                @"(?i)(authorization\s*:\s*bearer|refresh[_-]?token|jwt|x-game-token)\s*[:=]?\s*[^,; ]+",
                "$1=[скрыто]");
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"(?i)OTT_[A-Za-z0-9]+", "OTT_[скрыто]");
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"(?i)(steam\s*id|steamid)\s*[:=]?\s*[0-9]{8,20}", "$1=[скрыто]");
            sanitized = System.Text.RegularExpressions.Regex.Replace(
                sanitized,
                @"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b",
                "[email скрыт]");
            // Matches dotted IPv4 addresses whose four parts each fall in 0 to 255.
            sanitized = System.Text.RegularExpressions.Regex.Replace(
                sanitized,
                @"\b(?:(?:25[0-5]|2[0-4][0-9]|1?[0-9]{1,2})\.){3}(?:25[0-5]|2[0-4][0-9]|1?[0-9]{1,2})\b",
                "[адрес скрыт]");
            // Hides the profile folder name, e.g. C:\Users\name\logs becomes
            // C:\Users\[скрыто]\logs; only the C drive form is matched.
            return System.Text.RegularExpressions.Regex.Replace(
                sanitized,
                @"(?i)(?:C:\\Users\\)[^\\ ]+",
                @"C:\Users\[скрыто]");
        }
    }
}
