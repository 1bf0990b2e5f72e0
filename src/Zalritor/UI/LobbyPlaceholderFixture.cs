/*
 * Holds a static set of mock lobby data: a frame of keys mapped to JSON text, in the same key form
 * the bridges publish. It also holds a rule for when the editor counts as private or local. The
 * enable hooks shown all return false, so nothing here switches the fixture on. VerifyContract
 * checks that key frame entries are present and that the privacy rule holds for four fixed cases,
 * and throws InvalidOperationException on the first failure.
 */
using System;
using System.Collections.Generic;

namespace Zalritor.UI
{
    /// <summary>
    /// Clearly mock lobby data for Unity Editor private previews.
    /// </summary>
    public static class LobbyPlaceholderFixture
    {
        const string SessionKey = "Zalritor.LobbyPlaceholderFixture.Enabled";

        /// <summary>
        /// Returns true only in the editor, and only when outside a room or in a room that is
        /// neither visible nor open.
        /// </summary>
        public static bool IsPrivateOrLocal(bool isEditor, bool inRoom, bool roomIsVisible, bool roomIsOpen)
        {
            return isEditor && (!inRoom || (!roomIsVisible && !roomIsOpen));
        }

        public static bool CanUseCurrentSession()
        {
            // This always returns false.
            return false;
        }

        public static bool Enabled => false;

        public static bool TrySetEnabled(bool enabled)
        {
            // The argument is ignored and false is returned.
            return false;
        }

        /// <summary>
        /// Each value is ready-to-send JSON text: strings keep their quotes, numbers and booleans
        /// are bare, and arrays and objects are already serialized. A new dictionary is built on
        /// every call.
        /// </summary>
        public static IReadOnlyDictionary<string, string> BuildFrame()
        {
            return new Dictionary<string, string>
            {
                ["phase"] = "\"lobby\"",
                ["lobby.phase"] = "\"lobby\"",
                ["lobby.tab"] = "\"Chat\"",
                ["lobby.chatSurface"] = "\"public\"",
                ["lobby.threadView"] = "\"closed\"",
                ["lobby.thread.root"] = "null",
                ["lobby.thread.replies"] = "[]",
                ["lobby.dmActive"] = "false",
                ["lobby.spMode"] = "false",
                ["lobby.isMod"] = "true",
                ["lobby.chatBanned"] = "false",
                ["lobby.connectionMs"] = "24",
                ["player.nickname"] = "\"Sgt_Gub\"",
                ["player.rankTitle"] = "\"Field Marshal\"",
                ["player.level"] = "42",
                ["player.rank"] = "18",
                ["player.xp"] = "7350",
                ["player.xpNeeded"] = "8100",
                ["player.motorBucks"] = "1842",
                ["player.kd"] = "\"3.14\"",
                ["player.kills"] = "2500",
                ["player.flagsCaptured"] = "76",
                ["player.flag"] = "\"US\"",
                ["player.logged"] = "true",
                ["auth.logged"] = "true",
                ["auth.mode"] = "\"login\"",
                ["lobby.totalPlayers"] = "42",
                ["lobby.rooms"] = "[{\"id\":\"preview-81\",\"label\":\"Rekt_Rider's Squad\",\"map\":\"Bayou\",\"levelReq\":\"Lv 20+\",\"minLevel\":20,\"mates\":2,\"players\":6,\"maxPlayers\":12,\"locked\":false,\"full\":false,\"playerList\":[{\"nickname\":\"Rekt_Rider\"},{\"nickname\":\"Sgt_Gub\"}]},{\"id\":\"preview-82\",\"label\":\"Dust Bowl Brawl\",\"map\":\"Desert\",\"levelReq\":\"\",\"minLevel\":0,\"mates\":0,\"players\":9,\"maxPlayers\":16,\"locked\":false,\"full\":false,\"playerList\":[{\"nickname\":\"ValkyrieNine\"}]},{\"id\":\"preview-83\",\"label\":\"Refinery Rumble\",\"map\":\"Military Base\",\"levelReq\":\"Lv 10+\",\"minLevel\":10,\"mates\":1,\"players\":11,\"maxPlayers\":12,\"locked\":false,\"full\":false,\"playerList\":[{\"nickname\":\"TreadDaddy\"}]},{\"id\":\"preview-84\",\"label\":\"Rookie Range\",\"map\":\"Desert\",\"levelReq\":\"Lv 20-35\",\"minLevel\":20,\"mates\":0,\"players\":4,\"maxPlayers\":8,\"locked\":false,\"full\":false,\"playerList\":[]},{\"id\":\"preview-85\",\"label\":\"Iron Curtain\",\"map\":\"Bayou\",\"levelReq\":\"\",\"minLevel\":0,\"mates\":0,\"players\":12,\"maxPlayers\":12,\"locked\":true,\"full\":true,\"playerList\":[]}]",
                ["lobby.friends"] = "[{\"userId\":\"preview-rekt\",\"nickname\":\"Rekt_Rider\",\"status\":\"In match · Bayou\",\"offline\":false},{\"userId\":\"preview-valkyrie\",\"nickname\":\"ValkyrieNine\",\"status\":\"In lobby\",\"offline\":false},{\"userId\":\"preview-tread\",\"nickname\":\"TreadDaddy\",\"status\":\"In party · 2/4\",\"offline\":false}]",
                ["lobby.hasInvite"] = "true",
                ["lobby.pendingInvite"] = "{\"from\":\"Rekt_Rider\",\"roomId\":\"preview-81\",\"mapName\":\"Bayou\"}",
                ["lobby.team"] = "{\"inRoom\":true,\"canManage\":true,\"roomId\":\"preview-81\",\"members\":[{\"actorId\":1,\"userId\":\"preview-gub\",\"nickname\":\"Sgt_Gub\",\"master\":true,\"local\":true,\"locked\":true},{\"actorId\":2,\"userId\":\"preview-rekt\",\"nickname\":\"Rekt_Rider\",\"master\":false,\"local\":false,\"locked\":false}]}",
                ["lobby.chat"] = "[{\"id\":\"preview-chat-1\",\"nickname\":\"ValkyrieNine\",\"login\":\"valkyrie\",\"message\":\"Ready when you are.\",\"replyCount\":2,\"mine\":false,\"isAdmin\":false}]",
                ["lobby.newsLines"] = "[{\"line\":\"SEASON 4 · Ranked rewards are live\"}]",
                ["lobby.leaders"] = "[{\"rank\":1,\"nickname\":\"ValkyrieNine\",\"flag\":\"US\",\"xp\":41980,\"xpText\":\"41,980\",\"level\":42},{\"rank\":2,\"nickname\":\"TreadDaddy\",\"flag\":\"CA\",\"xp\":38412,\"xpText\":\"38,412\",\"level\":39},{\"rank\":3,\"nickname\":\"ArmorPiercer\",\"flag\":\"GB\",\"xp\":35077,\"xpText\":\"35,077\",\"level\":37},{\"rank\":18,\"nickname\":\"Sgt_Gub (you)\",\"flag\":\"US\",\"xp\":14287,\"xpText\":\"14,287\",\"level\":42}]"
            };
        }

        public static void VerifyContract()
        {
            var frame = BuildFrame();
            Require(frame, "phase", "\"lobby\"");
            Require(frame, "lobby.chatSurface", "\"public\"");
            Require(frame, "lobby.threadView", "\"closed\"");
            Require(frame, "lobby.rooms", "preview-81");
            Require(frame, "lobby.friends", "Rekt_Rider");
            Require(frame, "lobby.hasInvite", "true");
            Require(frame, "lobby.pendingInvite", "Bayou");
            Require(frame, "lobby.leaders", "ValkyrieNine");
            // Four cases: editor outside a room must be true; outside the editor must be false; in
            // a room that is visible but closed must be false; in a room that is hidden but open
            // must be false.
            if (!IsPrivateOrLocal(true, false, true, true) || IsPrivateOrLocal(false, false, false, false)
                || IsPrivateOrLocal(true, true, true, false) || IsPrivateOrLocal(true, true, false, true))
            {
                throw new InvalidOperationException("Lobby placeholder fixture privacy policy regressed.");
            }
        }

        static void Require(IReadOnlyDictionary<string, string> frame, string key, string value)
        {
            // The check looks for an ordinal substring, so a value passes if it contains the text
            // anywhere. A missing key, a null value and absent text all throw the same message
            // naming the key.
            if (!frame.TryGetValue(key, out string actual)
                || actual == null
                || actual.IndexOf(value, StringComparison.Ordinal) < 0)
            {
                throw new InvalidOperationException("Lobby placeholder fixture is missing " + key + ".");
            }
        }
    }
}
