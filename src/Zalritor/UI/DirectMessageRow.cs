namespace Zalritor.UI
{
    /// <summary>
    /// One line of a direct-message thread. UserId names the thread (the friend, or "modmail:"
    /// plus a staff login for lobby mail); MailId is set for lines that came from lobby mail.
    /// </summary>
    public sealed class DirectMessageRow
    {
        public string UserId;
        public string SenderId;
        public string SenderName;
        public string Text;
        public bool Mine;
        public bool FromMod;
        public bool IsStaff;
        public string MailId;
    }
}
