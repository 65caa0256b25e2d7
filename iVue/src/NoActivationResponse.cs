namespace Priridex
{
    /// <summary>
    /// Shown when the CMS did not reply to the activation request.
    /// </summary>
    public class NoActivationResponse : MessageDialogue
    {
        public NoActivationResponse()
            : base("The i-Vue server did not reply to the activation request.\r\n\r\nPress OK and start i-Vue again to try again.")
        {
        }
    }
}
