using UnityEngine;
using Zalritor.Net;

namespace Zalritor.UI
{
    /// <summary>Renames the player from the profile card: the same cleaning the new-account form applies.</summary>
    public static class PlayerNicknameService
    {
        public const int MinLength = 3;

        /// <summary>
        /// Cleans the name and cuts it to the settings' nickname length. A name shorter than
        /// MinLength or still unassigned after cleaning is refused (false). An accepted name
        /// becomes the form nickname, the saved "nickname" and the network name.
        /// </summary>
        public static bool Apply(string raw)
        {
            var name = (raw ?? "").CleanNickname().Trim();
            var max = GameData.s != null && GameData.s.settings != null ? GameData.s.settings.nicknameMaxChars : 16;
            if (max > 0 && name.Length > max) { name = name.Substring(0, max).Trim(); }
            if (name.Length < MinLength || GuestNickname.IsUnassigned(name)) { return false; }
            phpLogin.formNickname = name;
            PlayerPrefs.SetString("nickname", name);
            PlayerPrefs.Save();
            NetworkSession.LocalPlayerName = name;
            return true;
        }
    }
}
