namespace Priridex
{
    /// <summary>
    /// Shown when the CMS reports the activation key as invalid or expired.
    /// </summary>
    public class InvalidActivation : MessageDialogue
    {
        public InvalidActivation()
            : base("The activation key is invalid or has expired.\r\n\r\nPress OK and start i-Vue again to enter another key.")
        {
        }
    }
}
