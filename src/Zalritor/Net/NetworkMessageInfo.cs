namespace Zalritor.Net
{
    /// <summary>
    /// Context of a network message: who sent it, when, and for which view.
    /// </summary>
    public class NetworkMessageInfo
    {
        public NetworkMessageInfo(NetworkPlayer sender, int timestamp, NetworkView view)
        {
            Sender = sender;
            Timestamp = timestamp;
            View = view;
        }

        public NetworkPlayer Sender { get; }
        public int Timestamp { get; }
        public NetworkView View { get; }
    }
}
