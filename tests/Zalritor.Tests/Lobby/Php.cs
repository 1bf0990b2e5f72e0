using System.Net.Http;

namespace Zalritor.Tests.Lobby
{
    /// <summary>Another player's (or the operator's) request to the PHP backend the game talks to.</summary>
    static class Php
    {
        static readonly HttpClient http = new HttpClient();

        /// <summary>POSTs the fields to <c>phpLogin.phpPath + file</c> (set once the lobby woke); returns the body.</summary>
        public static string Post(string file, params (string key, string value)[] fields)
        {
            var form = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.key, f.value)));
            return http.PostAsync(phpLogin.phpPath + file, form).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Registers an account the way the new-account form does.</summary>
        public static string Register(string login, string password, string nickname)
            => Post("playerLogin.php", ("formLogin", login), ("formPassword", password), ("formNickname", nickname), ("guiMode", "newAccount"));
    }
}
