/*
 * Holds a login attempt's email, password and hardware ID under lowercase names.
 */
using System.Text.Json.Serialization;

namespace MilaTix
{
    public class LoginRequest
    {
        public string email { get; set; }
        public string password { get; set; }
        public string hwid { get; set; }
    }
}
