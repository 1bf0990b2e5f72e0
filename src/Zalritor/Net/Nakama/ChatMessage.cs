namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// A chat or direct message as the provider's message events carry it.
    /// </summary>
    public sealed class ChatMessage
    {
        public string SenderId;
        public string SenderName;
        public string Text;
    }
}
