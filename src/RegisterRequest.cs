namespace MilaTix;

/// <summary>
/// Lowercase property names become the JSON keys when serialized with default options.
/// </summary>
public class RegisterRequest
{
    public string username { get; set; }
    public string email { get; set; }
    public string password { get; set; }
    public string code { get; set; }
    public string hwid { get; set; }
    public string steam_id { get; set; }
}
