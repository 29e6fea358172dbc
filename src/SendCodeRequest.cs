/*
 * Plain data holder with username, email and hwid, all settable strings.
 */
namespace MilaTix;

public class SendCodeRequest
{
    public string username { get; set; }
    public string email { get; set; }
    public string hwid { get; set; }
}
