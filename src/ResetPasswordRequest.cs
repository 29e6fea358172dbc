namespace MilaTix;

/// <summary>
/// Lowercase property names become the JSON keys when serialized with default options.
/// </summary>
public class ResetPasswordRequest
{
    public string email { get; set; }
    public string code { get; set; }
    public string newPassword { get; set; }
}
