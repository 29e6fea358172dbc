/*
 * Holds a token, nickname, Steam ID and email in process-wide static properties that any code can
 * read and write; Clear resets all four to empty strings.
 */
namespace MilaTix
{
    public static class UserSession
    {
        public static string Token { get; set; } = string.Empty;
        public static string Nickname { get; set; } = string.Empty;
        public static string SteamId { get; set; } = string.Empty;
        public static string Email { get; set; } = string.Empty;

        public static void Clear()
        {
            Token = string.Empty;
            Nickname = string.Empty;
            SteamId = string.Empty;
            Email = string.Empty;
        }
    }
}
