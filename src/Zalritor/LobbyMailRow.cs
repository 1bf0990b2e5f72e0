namespace Zalritor
{
	/// <summary>A staff message to the player, as the lobby keeps it.</summary>
	public class LobbyMailRow
	{
		public string Id;
		public string FromLogin;
		public string FromNickname;
		public string Msg;
		public string Created;
	}
}
