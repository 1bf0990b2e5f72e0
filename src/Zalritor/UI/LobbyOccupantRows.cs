using System.Collections.Generic;

namespace Zalritor.UI
{
    /// <summary>The lobby's roster of players, in the lobby or in a listed room.</summary>
    public static class LobbyOccupantRows
    {
        public sealed class Row
        {
            public string Nickname;
            public string UserId;
            public string Login;
            /// <summary>"Lobby", the room's map, or "Room" when the map is unknown.</summary>
            public string Location;
            public bool InLobby;
            /// <summary>The join id of the player's room; empty when there is none.</summary>
            public string RoomId;
            public bool Full;
            public bool NoRoom;
            public bool IsFriend;
        }

        /// <summary>
        /// [{"nickname","userId","login","location","inLobby","roomId","full","noRoom","isFriend"}], in list order.
        /// </summary>
        public static string ToJsonArray(List<Row> rows)
        {
            return SimpleJson.ArrayOf(rows, (sb, row) =>
                sb.Append("{\"nickname\":").Append(SimpleJson.Quote(row.Nickname ?? ""))
                    .Append(",\"userId\":").Append(SimpleJson.Quote(row.UserId ?? ""))
                    .Append(",\"login\":").Append(SimpleJson.Quote(row.Login ?? ""))
                    .Append(",\"location\":").Append(SimpleJson.Quote(row.Location ?? ""))
                    .Append(",\"inLobby\":").Append(row.InLobby ? "true" : "false")
                    .Append(",\"roomId\":").Append(SimpleJson.Quote(row.RoomId ?? ""))
                    .Append(",\"full\":").Append(row.Full ? "true" : "false")
                    .Append(",\"noRoom\":").Append(row.NoRoom ? "true" : "false")
                    .Append(",\"isFriend\":").Append(row.IsFriend ? "true" : "false")
                    .Append('}'));
        }
    }
}
