namespace Zalritor.UI
{
    /// <summary>A friend the player has put on their team; invited when the player creates a room.</summary>
    public sealed class PartySlot
    {
        public string UserId;
        public string Nickname;
    }
}
