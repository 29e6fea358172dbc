/*
 * Plain holder for an email paired with a JWT and a refresh token.
 */
namespace MilaTix;

public class SavedSession
{
    public string Email { get; set; }
    public string JwtToken { get; set; }
    public string RefreshToken { get; set; }
}
