namespace MilaTix
{
    public class ForgotPasswordCodeRequest
    {
        /// <summary>
        /// The lowercase name is used as the JSON field name.
        /// </summary>
        public string? email { get; set; }
    }
}
