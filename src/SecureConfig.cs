/*
 * Supplies the API base address, letting the DALVEZO_API_URL environment variable override the
 * built-in default.
 */
namespace MilaTix
{
    internal static class SecureConfig
    {
        private const string ApiBaseUrl = "https://launcher-api.example";

        public static string GetApiBaseUrl()
        {
            // Only an unset variable falls back; a variable set to an empty value is returned as
            // is.
            return Environment.GetEnvironmentVariable("DALVEZO_API_URL") ?? ApiBaseUrl;
        }
    }
}
