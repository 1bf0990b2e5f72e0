using System;
using System.Text;

namespace Zalritor.UI.Chat
{
    /// <summary>
    /// Chat text rules shared by the lobby chat, the in-match chat and the lobby overlay: cleaning
    /// typed lines, the "[name …] " prefix a line is sent with, and who counts as staff.
    /// </summary>
    public static class ChatCore
    {
        public const int MaxMessageLength = 200;

        /// <summary>The administrator accounts (the same logins the match treats as admins).</summary>
        public static readonly string[] AdminLogins = { "adminuser", "adminuser2" };

        /// <summary>
        /// Drops control characters and the angle brackets of rich-text tags, folds runs of
        /// whitespace into one space, trims, and cuts the line to MaxMessageLength characters.
        /// </summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            var sb = new StringBuilder(text.Length);
            var pendingSpace = false;
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (c == '<' || c == '>') { continue; }
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);
            }
            var clean = sb.ToString();
            return clean.Length > MaxMessageLength ? clean.Substring(0, MaxMessageLength) : clean;
        }

        /// <summary>"[Bob L12] hello". Without a nickname the login names the speaker.</summary>
        public static string FormatLobby(string login, int level, string nickname, string text)
        {
            var name = string.IsNullOrWhiteSpace(nickname) ? (login ?? "") : nickname.Trim();
            return "[" + name + " L" + level + "] " + (text ?? "");
        }

        /// <summary>"[Bob] hello"; the bracketed name is what blocking a nickname matches.</summary>
        public static string FormatInGame(string nickname, string msg)
        {
            return "[" + (nickname ?? "") + "] " + (msg ?? "");
        }

        public static bool IsAdmin(string login)
        {
            if (string.IsNullOrEmpty(login)) { return false; }
            foreach (var admin in AdminLogins)
            {
                if (string.Equals(admin, login.Trim(), StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        public static bool IsStaff(string login, bool isModAuthor)
        {
            return isModAuthor || IsAdmin(login);
        }

        /// <summary>"admin", "mod" or "" for everyone else.</summary>
        public static string StaffRole(string login, bool isModAuthor)
        {
            if (IsAdmin(login)) { return "admin"; }
            return isModAuthor ? "mod" : "";
        }

        /// <summary>The translation when there is one, else the original, without the sender prefix.</summary>
        public static string ResolveDisplayMessage(string raw, string en, bool translated)
        {
            var text = translated && !string.IsNullOrEmpty(en) ? en : (raw ?? "");
            return StripSenderPrefix(text);
        }

        /// <summary>
        /// The row's nickname when one is assigned; else the name in the raw line's sender prefix;
        /// else the login (never an IP address); else "Player".
        /// </summary>
        public static string SafeDisplayNickname(string nickname, string displayMessage, string raw, string login)
        {
            if (!GuestNickname.IsUnassigned(nickname)) { return nickname.Trim(); }
            var fromPrefix = SenderFromPrefix(raw);
            if (!GuestNickname.IsUnassigned(fromPrefix)) { return fromPrefix; }
            if (!string.IsNullOrWhiteSpace(login) && !GuestNickname.LooksLikeIp(login)) { return login.Trim(); }
            return "Player";
        }

        /// <summary>Staff accounts sit in every friends list; either identity form may name them.</summary>
        public static bool IsPinnedFriendIdentity(string userId, string name)
        {
            return IsAdmin(userId) || IsAdmin(name);
        }

        public static bool IsPinnedFriend(string login)
        {
            return IsAdmin(login);
        }

        private static string StripSenderPrefix(string text)
        {
            if (!text.StartsWith("[", StringComparison.Ordinal)) { return text; }
            var end = text.IndexOf("] ", StringComparison.Ordinal);
            return end > 0 ? text.Substring(end + 2) : text;
        }

        /// <summary>"[Bob L12] hi" gives "Bob"; a line without the prefix gives null.</summary>
        private static string SenderFromPrefix(string raw)
        {
            if (string.IsNullOrEmpty(raw) || !raw.StartsWith("[", StringComparison.Ordinal)) { return null; }
            var end = raw.IndexOf("] ", StringComparison.Ordinal);
            if (end <= 1) { return null; }
            var inside = raw.Substring(1, end - 1);
            var level = inside.LastIndexOf(" L", StringComparison.Ordinal);
            return (level > 0 ? inside.Substring(0, level) : inside).Trim();
        }
    }
}
