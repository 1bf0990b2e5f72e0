// Stands in for the PHP backend's chat.php: lobby chat, reply threads, lobby presence, staff mail and moderation, in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace StandIn.Servers
{
    /// <summary>
    /// chat.php, by its <c>command</c> field. Chat lines are kept per game, context and room;
    /// reply threads hang under a line's id. Moderators (from the settings) delete, kick and ban;
    /// any account blocks. A moderator's action on someone else leaves that player a staff mail.
    /// Callers hold the backend's lock.
    /// </summary>
    public sealed class PhpBackendChat
    {
        sealed class Line
        {
            public int Id, RootId;
            public string Login, Nickname, Text, Game, Context, Room, Created;
            public bool Deleted;
        }

        sealed class Mail
        {
            public int Id;
            public string To, FromLogin, FromNickname, Text, Created;
            public bool Read;
        }

        public const int MaxLineLength = 300;
        public const int MaxRows = 50;
        /// <summary>A lobby player not heard from for this long is no longer listed.</summary>
        static readonly TimeSpan PresenceTimeout = TimeSpan.FromSeconds(60);

        readonly PhpBackendAccounts _accounts;
        readonly HashSet<string> _moderators;
        readonly List<Line> _lines = new List<Line>();
        readonly List<Mail> _mail = new List<Mail>();
        readonly Dictionary<string, (string nickname, DateTime seen)> _lobby = new Dictionary<string, (string, DateTime)>(StringComparer.OrdinalIgnoreCase);
        int _nextLine, _nextMail;

        public PhpBackendChat(PhpBackendAccounts accounts, HashSet<string> moderators)
        {
            _accounts = accounts;
            _moderators = moderators;
        }

        public int LobbyCount => Present().Count();

        public (int, string) Handle(Dictionary<string, string> f)
        {
            string command = PhpBackendAccounts.Field(f, "command");
            switch (command)
            {
                case "checkIfAdmin": return CheckIfAdmin(f);
                case "getLobbyChat": return GetLobbyChat(f);
                case "sendLobbyChat": return Send(f);
                case "getLobbyMail": return GetMail(f);
                case "markLobbyMailRead": return MarkMailRead(f);
                case "addLobbyPlayer": return AddLobbyPlayer(f);
                case "getLobbyNicknames": return GetLobbyNicknames(f);
                case "removeLobbyPlayer": return RemoveLobbyPlayer(f);
                case "delete":
                case "kick":
                case "ban":
                case "block": return Moderate(command, f);
                case "getThreadSummaries": return ThreadSummaries(f);
                case "getThread": return GetThread(f);
                case "replyThread": return ReplyThread(f);
                default: return (400, "unknownCommand");
            }
        }

        static string Field(Dictionary<string, string> f, string name) => PhpBackendAccounts.Field(f, name);

        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        bool IsModerator(string login) => login != null && _moderators.Contains(login);

        PhpBackendAccounts.Account Auth(Dictionary<string, string> f) => _accounts.Authenticate(Field(f, "formLogin"), Field(f, "formPassword"));

        /// <summary>"true" for a moderator, "chatBanned" for a chat-banned account, else "false".</summary>
        (int, string) CheckIfAdmin(Dictionary<string, string> f)
        {
            var a = Auth(f);
            if (a != null && IsModerator(a.Login)) return (200, "true");
            var named = _accounts.Find(Field(f, "formLogin"));
            return (200, named != null && named.Password == Field(f, "formPassword") && named.ChatBanned ? "chatBanned" : "false");
        }

        /// <summary>The scope's lines newer than lastMsgID (the newest MaxRows), or "Nothing New".</summary>
        (int, string) GetLobbyChat(Dictionary<string, string> f)
        {
            Seen(f);
            int.TryParse(Field(f, "lastMsgID"), out int last);
            string game = Field(f, "game"), context = Field(f, "context"), room = Field(f, "room");
            var rows = _lines.Where(l => l.RootId == 0 && !l.Deleted && l.Id > last && l.Game == game && l.Context == context && l.Room == room)
                .TakeLast(MaxRows).ToList();
            if (rows.Count == 0) return (200, "Nothing New");
            var array = new JsonArray();
            foreach (var l in rows)
            {
                var author = _accounts.Find(l.Login);
                array.Add(new JsonObject
                {
                    ["id"] = l.Id,
                    ["login"] = l.Login,
                    ["nickname"] = l.Nickname,
                    ["msg"] = l.Text,
                    ["msgEn"] = "",
                    ["lang"] = "",
                    ["ban"] = author != null && author.ChatBanned ? 1 : 0,
                    ["translated"] = 0,
                    ["isModAuthor"] = IsModerator(l.Login) ? 1 : 0,
                });
            }
            return (200, array.ToJsonString());
        }

        /// <summary>sendLobbyChat: formLogin, formNickname, myMessagesTxt and the scope fields.</summary>
        (int, string) Send(Dictionary<string, string> f)
        {
            var a = _accounts.Find(Field(f, "formLogin"));
            if (a == null) return (403, "noAccount");
            if (a.Banned || a.ChatBanned) return (403, "chatBanned");
            string text = Field(f, "myMessagesTxt").Trim();
            if (text.Length == 0) return (400, "emptyMessage");
            if (text.Length > MaxLineLength) text = text.Substring(0, MaxLineLength);
            _lines.Add(new Line
            {
                Id = ++_nextLine, Login = a.Login, Nickname = Field(f, "formNickname").Trim(), Text = text, Created = Now(),
                Game = Field(f, "game"), Context = Field(f, "context"), Room = Field(f, "room"),
            });
            return (200, "success");
        }

        /// <summary>The account's unread staff mail as [{id,fromLogin,fromNickname,msg,created}] (all strings).</summary>
        (int, string) GetMail(Dictionary<string, string> f)
        {
            var a = Auth(f);
            if (a == null) return (200, "dberror: wrong login or password");
            var unread = _mail.Where(m => !m.Read && string.Equals(m.To, a.Login, StringComparison.OrdinalIgnoreCase)).ToList();
            if (unread.Count == 0) return (200, "Nothing New");
            var array = new JsonArray();
            foreach (var m in unread)
                array.Add(new JsonObject
                {
                    ["id"] = m.Id.ToString(CultureInfo.InvariantCulture),
                    ["fromLogin"] = m.FromLogin,
                    ["fromNickname"] = m.FromNickname,
                    ["msg"] = m.Text,
                    ["created"] = m.Created,
                });
            return (200, array.ToJsonString());
        }

        /// <summary>markLobbyMailRead: mailIds, comma separated; only the account's own mail.</summary>
        (int, string) MarkMailRead(Dictionary<string, string> f)
        {
            var a = Auth(f);
            if (a == null) return (403, "wrongLogin");
            var ids = new HashSet<int>(Field(f, "mailIds").Split(',').Select(s => int.TryParse(s.Trim(), out int id) ? id : 0));
            int marked = 0;
            foreach (var m in _mail.Where(m => ids.Contains(m.Id) && string.Equals(m.To, a.Login, StringComparison.OrdinalIgnoreCase) && !m.Read))
            {
                m.Read = true;
                marked++;
            }
            return (200, marked.ToString(CultureInfo.InvariantCulture));
        }

        (int, string) AddLobbyPlayer(Dictionary<string, string> f)
        {
            if (_accounts.Find(Field(f, "formLogin")) == null) return (403, "noAccount");
            Seen(f);
            return (200, "success");
        }

        /// <summary>The nicknames of the players in the lobby, each followed by "~".</summary>
        (int, string) GetLobbyNicknames(Dictionary<string, string> f)
        {
            Seen(f);
            return (200, string.Concat(Present().Select(p => p.Replace('~', ' ') + "~")));
        }

        (int, string) RemoveLobbyPlayer(Dictionary<string, string> f)
        {
            return (200, _lobby.Remove(Field(f, "formLogin")) ? "success" : "notInLobby");
        }

        void Seen(Dictionary<string, string> f)
        {
            var a = _accounts.Find(Field(f, "formLogin"));
            if (a == null || a.Banned || Field(f, "context") == "room") return;
            string nickname = Field(f, "formNickname").Trim();
            _lobby[a.Login] = (nickname.Length > 0 ? nickname : PhpBackendAccounts.DisplayName(a), DateTime.UtcNow);
        }

        IEnumerable<string> Present()
        {
            var cutoff = DateTime.UtcNow - PresenceTimeout;
            return _lobby.Values.Where(p => p.seen >= cutoff).Select(p => p.nickname).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// delete (msgID; fromOwner=1 lets an author delete their own line), kick (the player's
        /// lines go and they leave the lobby list), ban (as kick, and the account is banned) and
        /// block (the requester's block list gains msgLogin). Refusals are HTTP errors, so the
        /// client keeps its rows.
        /// </summary>
        (int, string) Moderate(string command, Dictionary<string, string> f)
        {
            var actor = Auth(f);
            if (actor == null) return (403, "wrongLogin");
            string targetLogin = Field(f, "msgLogin");
            if (command == "block")
            {
                if (targetLogin.Length == 0 || string.Equals(targetLogin, actor.Login, StringComparison.OrdinalIgnoreCase)) return (400, "badTarget");
                if (!actor.Blocked.Contains(targetLogin, StringComparer.OrdinalIgnoreCase)) actor.Blocked.Add(targetLogin);
                return (200, "success");
            }
            bool mod = IsModerator(actor.Login);
            if (command == "delete")
            {
                int.TryParse(Field(f, "msgID"), out int id);
                var line = _lines.FirstOrDefault(l => l.Id == id && !l.Deleted);
                if (line == null) return (404, "noMessage");
                bool own = Field(f, "fromOwner") == "1" && string.Equals(line.Login, actor.Login, StringComparison.OrdinalIgnoreCase);
                if (!own && !mod) return (403, "notModerator");
                line.Deleted = true;
                if (!own) MailFrom(actor, line.Login, "A moderator removed your message: " + line.Text);
                return (200, "success");
            }
            if (!mod) return (403, "notModerator");
            var target = _accounts.Find(targetLogin);
            if (target == null) return (404, "noAccount");
            if (IsModerator(target.Login)) return (403, "targetIsModerator");
            foreach (var l in _lines.Where(l => string.Equals(l.Login, target.Login, StringComparison.OrdinalIgnoreCase))) l.Deleted = true;
            _lobby.Remove(target.Login);
            if (command == "ban") _accounts.Ban(target);
            else MailFrom(actor, target.Login, "A moderator removed you from the lobby chat. Please keep the chat friendly.");
            return (200, "success");
        }

        void MailFrom(PhpBackendAccounts.Account from, string to, string text)
        {
            _mail.Add(new Mail { Id = ++_nextMail, To = to, FromLogin = from.Login, FromNickname = PhpBackendAccounts.DisplayName(from), Text = text, Created = Now() });
        }

        /// <summary>getThreadSummaries: rootIds "1,2,…" gives [{"rootId","replyCount"}].</summary>
        (int, string) ThreadSummaries(Dictionary<string, string> f)
        {
            var array = new JsonArray();
            foreach (var part in Field(f, "rootIds").Split(','))
            {
                if (!int.TryParse(part.Trim(), out int root) || root <= 0) continue;
                array.Add(new JsonObject { ["rootId"] = root, ["replyCount"] = _lines.Count(l => l.RootId == root && !l.Deleted) });
            }
            return (200, array.ToJsonString());
        }

        /// <summary>getThread: rootId gives the replies [{"id","login","nickname","msg","created"}], oldest first.</summary>
        (int, string) GetThread(Dictionary<string, string> f)
        {
            int.TryParse(Field(f, "rootId"), out int root);
            if (!_lines.Any(l => l.Id == root && l.RootId == 0 && !l.Deleted)) return (404, "noThread");
            var array = new JsonArray();
            foreach (var l in _lines.Where(l => l.RootId == root && !l.Deleted))
                array.Add(new JsonObject
                {
                    ["id"] = l.Id.ToString(CultureInfo.InvariantCulture),
                    ["login"] = l.Login,
                    ["nickname"] = l.Nickname,
                    ["msg"] = l.Text,
                    ["created"] = l.Created,
                });
            return (200, array.ToJsonString());
        }

        /// <summary>replyThread: formLogin, formPassword, formNickname, rootId, myMessagesTxt.</summary>
        (int, string) ReplyThread(Dictionary<string, string> f)
        {
            var a = Auth(f);
            if (a == null) return (403, "wrongLogin");
            if (a.ChatBanned) return (403, "chatBanned");
            int.TryParse(Field(f, "rootId"), out int rootId);
            var root = _lines.FirstOrDefault(l => l.Id == rootId && l.RootId == 0 && !l.Deleted);
            if (root == null) return (404, "noThread");
            string text = Field(f, "myMessagesTxt").Trim();
            if (text.Length == 0) return (400, "emptyMessage");
            if (text.Length > MaxLineLength) text = text.Substring(0, MaxLineLength);
            string nickname = Field(f, "formNickname").Trim();
            _lines.Add(new Line
            {
                Id = ++_nextLine, RootId = root.Id, Login = a.Login, Nickname = nickname.Length > 0 ? nickname : PhpBackendAccounts.DisplayName(a),
                Text = text, Created = Now(), Game = root.Game, Context = root.Context, Room = root.Room,
            });
            return (200, "success");
        }
    }
}
