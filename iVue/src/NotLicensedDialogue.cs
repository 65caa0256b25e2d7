namespace Priridex
{
    /// <summary>
    /// Shown when the stored machine UID does not match this machine; the program exits after OK.
    /// </summary>
    public class NotLicensedDialogue : MessageDialogue
    {
        public NotLicensedDialogue()
            : base("This copy of i-Vue is not licensed for this computer.\r\n\r\nPress OK to exit.")
        {
        }
    }
}
