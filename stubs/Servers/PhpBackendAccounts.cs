// Stands in for the PHP backend's player database: accounts, logins, XP, rank, leaders, country codes, logs and anti-cheat reports, in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn.Servers
{
    /// <summary>
    /// Every account, registered (login and password) or guest (one per IP address, its login and
    /// password being that address). Replies are the bodies playerLogin.php and its siblings give.
    /// Callers hold the backend's lock.
    /// </summary>
    public sealed class PhpBackendAccounts
    {
        public sealed class Account
        {
            public string Login, Password, Nickname, Ip, Country = "";
            public bool Guest, Banned, ChatBanned;
            public int Xp, Kills, Deaths, FlagsCaptured;
            public DateTime? LastLogin;
            public string ScoreKey = "";
            public long ScoreKeyExp;
            public readonly List<string> Blocked = new List<string>();
            public readonly HashSet<string> Matches = new HashSet<string>();
        }

        public const int ScoreKeyLifetime = 24 * 3600;

        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _bannedIps = new HashSet<string>();
        readonly List<string> _log = new List<string>();
        readonly List<Dictionary<string, string>> _reports = new List<Dictionary<string, string>>();
        readonly List<Dictionary<string, string>> _analyses = new List<Dictionary<string, string>>();

        public int Count => _accounts.Count;

        public Account Find(string login)
        {
            return login != null && _accounts.TryGetValue(login.Trim(), out var a) ? a : null;
        }

        /// <summary>The account when the password matches and it is not banned; else null.</summary>
        public Account Authenticate(string login, string password)
        {
            var a = Find(login);
            return a != null && !a.Banned && a.Password == (password ?? "") ? a : null;
        }

        /// <summary>Bans the account and, for a guest, its address.</summary>
        public void Ban(Account a)
        {
            a.Banned = a.ChatBanned = true;
            if (a.Guest) _bannedIps.Add(a.Ip);
        }

        /// <summary>
        /// playerLogin.php. Guests (requestNickname=1) get their address's account, made on first
        /// visit with a fresh "Noob NNNN" nickname; guiMode "newAccount" registers; "portalAccount"
        /// needs a portal identity, which never verifies here; anything else signs in.
        /// </summary>
        public (int, string) Login(Dictionary<string, string> f, string ip)
        {
            string mode = Field(f, "guiMode");
            if (Field(f, "requestNickname") == "1")
            {
                if (_bannedIps.Contains(ip)) return (200, "banned");
                if (!_accounts.TryGetValue(ip, out var guest))
                    _accounts[ip] = guest = new Account { Login = ip, Password = ip, Ip = ip, Guest = true, Nickname = FreeNoobNickname() };
                return guest.Banned ? (200, "banned") : (200, SignIn(guest, ip));
            }
            if (mode == "portalAccount") return (200, "crazyTokenInvalid");
            string login = Field(f, "formLogin").Trim(), password = Field(f, "formPassword");
            if (login.Length == 0 || password.Length == 0) return (200, "missingLoginOrPass");
            if (mode == "newAccount")
            {
                if (_accounts.ContainsKey(login)) return (200, "accountAlreadyExists");
                string nickname = Field(f, "formNickname").Trim();
                if (nickname.Length > 0 && _accounts.Values.Any(a => string.Equals(a.Nickname, nickname, StringComparison.OrdinalIgnoreCase)))
                    return (200, "nicknameTaken");
                _accounts[login] = new Account { Login = login, Password = password, Ip = ip, Nickname = nickname, LastLogin = DateTime.UtcNow };
                return (200, "createdAccount");
            }
            var account = Find(login);
            if (account == null) return (200, "noAccount");
            if (account.Password != password) return (200, "wrongPassword");
            if (account.Banned) return (200, "banned");
            return (200, SignIn(account, ip));
        }

        /// <summary>The login JSON (PlayerLoginData); issues a new score key for signed requests.</summary>
        string SignIn(Account a, string ip)
        {
            var now = DateTime.UtcNow;
            int since = a.LastLogin.HasValue ? (int)Math.Min(int.MaxValue, (now - a.LastLogin.Value).TotalSeconds) : 0;
            a.LastLogin = now;
            if (!a.Guest) a.Ip = ip;
            a.ScoreKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            a.ScoreKeyExp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ScoreKeyLifetime;
            return new JsonObject
            {
                ["ip"] = ip,
                ["xp"] = a.Xp,
                ["nickname"] = a.Nickname ?? "",
                ["timeSinceLastLogin"] = since,
                ["chatBanned"] = a.ChatBanned,
                ["blockedLogins"] = string.Join("~", a.Blocked),
                ["blockedIPs"] = string.Join("~", a.Blocked.Where(b => Find(b)?.Guest == true)),
                ["useOldGameLogin"] = false,
                ["scoreKey"] = a.ScoreKey,
                ["scoreKeyExp"] = a.ScoreKeyExp,
                // No social server stands in here: no social token is issued.
                ["socialAuthToken"] = "",
                ["socialAuthTokenExp"] = 0,
                ["kills"] = a.Kills,
                ["flagsCaptured"] = a.FlagsCaptured,
                ["deaths"] = a.Deaths,
            }.ToJsonString();
        }

        string FreeNoobNickname()
        {
            for (int i = 0; i < 100; i++)
            {
                string name = "Noob " + RandomNumberGenerator.GetInt32(1000, 10000);
                if (!_accounts.Values.Any(a => a.Nickname == name)) return name;
            }
            return "Noob " + (1000 + _accounts.Count % 9000);
        }

        /// <summary>Accounts that may be ranked, most XP first (ties by login).</summary>
        IEnumerable<Account> Ranked() => _accounts.Values.Where(a => !a.Banned).OrderByDescending(a => a.Xp).ThenBy(a => a.Login, StringComparer.OrdinalIgnoreCase);

        /// <summary>getRank.php: 1 + the accounts with more XP; 0 for an unknown login.</summary>
        public (int, string) Rank(Dictionary<string, string> f)
        {
            var a = Find(Field(f, "loginName"));
            int rank = a == null || a.Banned ? 0 : 1 + _accounts.Values.Count(o => !o.Banned && o.Xp > a.Xp);
            return (200, rank.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>getLeaders.php: "name,xp,flag~" for the 199 accounts with most XP.</summary>
        public (int, string) Leaders(Dictionary<string, string> f)
        {
            var rows = Ranked().Take(199).Select(a => Clean(DisplayName(a)) + "," + a.Xp.ToString(CultureInfo.InvariantCulture) + "," + a.Country + "~");
            return (200, string.Concat(rows));
        }

        /// <summary>The nickname, else the login unless it is an address, else "Player".</summary>
        public static string DisplayName(Account a)
        {
            if (!string.IsNullOrWhiteSpace(a.Nickname)) return a.Nickname.Trim();
            return a.Guest ? "Player" : a.Login;
        }

        static string Clean(string name) => name.Replace(',', ' ').Replace('~', ' ');

        /// <summary>playerSetCountryCode.php: login, countryCode (two letters).</summary>
        public (int, string) SetCountry(Dictionary<string, string> f)
        {
            var a = Find(Field(f, "login"));
            if (a == null) return (404, "noAccount");
            string code = Field(f, "countryCode").Trim().ToUpperInvariant();
            if (code.Length != 2 || !code.All(c => c >= 'A' && c <= 'Z')) return (400, "badCountryCode");
            a.Country = code;
            return (200, "success");
        }

        /// <summary>
        /// playerUpdate.php: formLogin, xp, kills, deaths, flagsCaptured, gameVersion, and once per
        /// match matchId and xpDelta; a match already saved is not saved again.
        /// </summary>
        public (int, string) Update(Dictionary<string, string> f)
        {
            var a = Find(Field(f, "formLogin"));
            if (a == null) return (404, "noAccount");
            if (a.Banned) return (403, "banned");
            string match = Field(f, "matchId");
            if (match.Length > 0 && !a.Matches.Add(match)) return (200, "duplicate");
            if (!int.TryParse(Field(f, "xp"), out int xp) || xp < 0) return (400, "badXP");
            a.Xp = xp;
            if (int.TryParse(Field(f, "kills"), out int kills)) a.Kills = Math.Max(0, kills);
            if (int.TryParse(Field(f, "deaths"), out int deaths)) a.Deaths = Math.Max(0, deaths);
            if (int.TryParse(Field(f, "flagsCaptured"), out int flags)) a.FlagsCaptured = Math.Max(0, flags);
            return (200, "success");
        }

        /// <summary>log.php: gameVersion, formLogin, formNickname, cause.</summary>
        public (int, string) Log(Dictionary<string, string> f)
        {
            string line = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + " " + Field(f, "gameVersion") + " "
                + Field(f, "formLogin") + " (" + Field(f, "formNickname") + "): " + Field(f, "cause");
            _log.Add(line);
            Console.WriteLine("[php] log: " + line);
            return (200, "success");
        }

        /// <summary>
        /// reportPlayer.php: type, login, reportLogin and the reported player's details. A player's
        /// own "SpeedHack" report (login = reportLogin) bans that account.
        /// </summary>
        public (int, string) Report(Dictionary<string, string> f)
        {
            string type = Field(f, "type"), reported = Field(f, "reportLogin");
            if (type.Length == 0 || reported.Length == 0) return (400, "missingReport");
            _reports.Add(new Dictionary<string, string>(f));
            var a = Find(reported);
            if (type == "SpeedHack" && a != null && string.Equals(Field(f, "login"), reported, StringComparison.OrdinalIgnoreCase))
                Ban(a);
            Console.WriteLine($"[php] report {type}: {reported} by {Field(f, "login")} ({_reports.Count} reports)");
            return (200, "success");
        }

        /// <summary>analyzePlayer.php: game, login, nickname, analyzeLogin, analysis.</summary>
        public (int, string) Analyze(Dictionary<string, string> f)
        {
            if (Field(f, "analyzeLogin").Length == 0 || Field(f, "analysis").Length == 0) return (400, "missingAnalysis");
            _analyses.Add(new Dictionary<string, string>(f));
            return (200, "success");
        }

        public static string Field(Dictionary<string, string> f, string name) => f.TryGetValue(name, out var v) && v != null ? v : "";
    }
}
