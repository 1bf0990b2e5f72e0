/*
 * Turns room invites into JSON and back. Build writes a flat object of strings tagged with a fixed
 * type value, and TryParse accepts only JSON carrying that tag and a room id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalritor.Net.Nakama
{
    public static class SocialRoomInvitePayload
    {
        public const string TypeKey = "type";
        public const string TypeValue = "tankoff_room_invite";

        /// <summary>
        /// Returns false for blank input, any parse or conversion error, a wrong or missing type
        /// tag, or an empty room id.
        /// </summary>
        public static bool TryParse(string json, out SocialRoomInvite invite)
        {
            invite = null;
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                // JObject.Parse throws on malformed JSON or a non-object root, and a cast below
                // throws if a field holds an object or array; the catch turns all of these into
                // false.
                JObject o = JObject.Parse(json);
                // The tag must match exactly, case included; a missing tag gives null and fails.
                if (!string.Equals((string)o[TypeKey], TypeValue, StringComparison.Ordinal))
                    return false;
                // Missing fields become empty strings, except the sender name, which becomes
                // "Friend".
                invite = new SocialRoomInvite
                {
                    FromUserId = (string)o["from"] ?? "",
                    FromNickname = (string)o["fromName"] ?? "Friend",
                    RoomId = (string)o["roomId"] ?? "",
                    MapName = (string)o["mapName"] ?? "",
                    TeamName = (string)o["teamName"] ?? ""
                };
                // When the room id is empty this returns false, yet invite is left set to the
                // partly filled object rather than reset to null.
                return !string.IsNullOrEmpty(invite.RoomId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null arguments become empty strings, except a null sender name, which becomes "Player".
        /// A payload built here always passes TryParse's tag check, but parses as an invite only
        /// when roomId is non-empty.
        /// </summary>
        public static string Build(string fromUserId, string fromName, string roomId, string mapName, string teamName = "")
        {
            return JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                [TypeKey] = TypeValue,
                ["from"] = fromUserId ?? "",
                ["fromName"] = fromName ?? "Player",
                ["roomId"] = roomId ?? "",
                ["mapName"] = mapName ?? "",
                ["teamName"] = teamName ?? ""
            });
        }
    }
}
