/*
 * Keeps reply-thread state for lobby chat: a reply count per root message id, plus the one open
 * thread's root, replies and error, held as JSON strings for the overlay. The coroutines post
 * forms to the chat backend. Open and Reply both finish through LoadReplies, the only place that
 * sets View to open. The shared _rootId lets a response that arrives late see that its thread was
 * closed or replaced, and drop its result. Callers run these methods as Unity coroutines and learn
 * of completion through the done callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Zalritor.UI.Chat;

namespace Zalritor.UI
{
    /// <summary>
    /// Reply threads under lobby chat messages, kept on the chat backend (chat.php):
    /// "getThreadSummaries" (rootIds "1,2,…" → [{"rootId","replyCount"}]), "getThread"
    /// (rootId → [{"id","login","nickname","msg","created"}]) and "replyThread" (rootId,
    /// myMessagesTxt). One thread is open at a time; View is "closed", "loading" or "open".
    /// </summary>
    public sealed class LobbyChatThreads
    {
        public const string ViewClosed = "closed";
        public const string ViewLoading = "loading";
        public const string ViewOpen = "open";

        /// <summary>
        /// Keyed by root message id. Counts survive Close and are emptied only by Clear.
        /// </summary>
        private readonly Dictionary<long, int> _replyCounts = new Dictionary<long, int>();
        /// <summary>
        /// 0 means no thread is open; Reply refuses to post while it is 0 or negative.
        /// </summary>
        private long _rootId;

        public string View { get; private set; } = ViewClosed;

        /// <summary>The open thread's root message as JSON, or "null".</summary>
        public string RootJson { get; private set; } = "null";

        /// <summary>The open thread's replies as a JSON array.</summary>
        public string RepliesJson { get; private set; } = "[]";

        /// <summary>Why the open thread could not be loaded or answered; null when fine.</summary>
        public string Error { get; private set; }

        /// <summary>
        /// The backend address joins the chat path and the script name held by phpLogin.
        /// </summary>
        private static string ChatUrl => phpLogin.phpChatPath + phpLogin.phpChat;

        public int ReplyCount(int messageId)
        {
            // An int id widens to the long key; a message never summarized counts as 0.
            return _replyCounts.TryGetValue(messageId, out var count) ? count : 0;
        }

        /// <summary>Fetches reply counts for the chat rows on screen, then calls done.</summary>
        public IEnumerator RefreshSummaries(Action done)
        {
            var chat = SuperChat.s;
            // On these early exits, and on a failed or non-array reply below, done is not called.
            if (chat == null || chat.msgBtns == null) { yield break; }
            var ids = new List<string>();
            foreach (var btn in chat.msgBtns)
            {
                if (btn != null) { ids.Add(btn.id.ToString()); }
            }
            if (ids.Count == 0) { yield break; }
            var form = new WWWForm();
            form.AddField("command", "getThreadSummaries");
            form.AddField("formLogin", phpLogin.formLogin);
            form.AddField("rootIds", string.Join(",", ids));
            using (var request = UnityWebRequest.Post(ChatUrl, form))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) { yield break; }
                var items = ParseArray(request.downloadHandler.text);
                if (items == null) { yield break; }
                foreach (var item in items)
                {
                    var root = item.GetFloat("rootId");
                    var count = item.GetFloat("replyCount");
                    // Both fields are read as floats, and the casts drop any fraction; an item
                    // missing either field is skipped.
                    if (root.HasValue && count.HasValue) { _replyCounts[(long)root.Value] = (int)count.Value; }
                }
            }
            done?.Invoke();
        }

        /// <summary>Opens a thread: shows the root at once, then its replies once loaded.</summary>
        public IEnumerator Open(long rootId, string rootJson, Action done)
        {
            _rootId = rootId;
            View = ViewLoading;
            RootJson = string.IsNullOrEmpty(rootJson) ? "null" : rootJson;
            RepliesJson = "[]";
            Error = null;
            // Yielding the nested enumerator makes Unity run LoadReplies to its end before done
            // runs.
            yield return LoadReplies(rootId);
            done?.Invoke();
        }

        /// <summary>Posts a reply to the open thread, then reloads its replies.</summary>
        public IEnumerator Reply(string text, Action done)
        {
            // Captured before the request so that the check after it can tell whether the thread
            // changed meanwhile.
            var rootId = _rootId;
            var clean = ChatCore.Sanitize(text);
            // Sanitizing comes first, so text that cleans down to nothing sends no request.
            if (rootId <= 0 || View == ViewClosed || clean.Length == 0) { yield break; }
            var form = new WWWForm();
            form.AddField("command", "replyThread");
            form.AddField("formLogin", phpLogin.formLogin);
            form.AddField("formPassword", phpLogin.formPassword);
            form.AddField("formNickname", phpLogin.formNickname);
            form.AddField("rootId", rootId.ToString());
            form.AddField("myMessagesTxt", clean);
            using (var request = UnityWebRequest.Post(ChatUrl, form))
            {
                yield return request.SendWebRequest();
                // If the thread was closed or another opened while posting, the coroutine ends
                // without calling done.
                if (rootId != _rootId) { yield break; }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    // View and RepliesJson stay as they were; only Error reports the failure.
                    Error = "Reply failed: " + (request.error ?? "no answer");
                    done?.Invoke();
                    yield break;
                }
            }
            yield return LoadReplies(rootId);
            done?.Invoke();
        }

        public void Close()
        {
            // Resetting the id makes any load still in flight discard its reply.
            _rootId = 0;
            View = ViewClosed;
            RootJson = "null";
            RepliesJson = "[]";
            Error = null;
        }

        /// <summary>Closes the thread and forgets every reply count (on logout).</summary>
        public void Clear()
        {
            Close();
            _replyCounts.Clear();
        }

        private IEnumerator LoadReplies(long rootId)
        {
            var form = new WWWForm();
            form.AddField("command", "getThread");
            form.AddField("formLogin", phpLogin.formLogin);
            form.AddField("rootId", rootId.ToString());
            using (var request = UnityWebRequest.Post(ChatUrl, form))
            {
                yield return request.SendWebRequest();
                // A thread closed or replaced meanwhile keeps its own state.
                if (rootId != _rootId) { yield break; }
                // Set even when loading fails, so the error shows inside the open view.
                View = ViewOpen;
                var items = request.result == UnityWebRequest.Result.Success ? ParseArray(request.downloadHandler.text) : null;
                if (items == null)
                {
                    Error = "Could not load replies.";
                    yield break;
                }
                RepliesJson = SimpleJson.ArrayOf(items, (sb, reply) =>
                {
                    var id = reply.GetString("id") ?? "";
                    // A numeric id stays a JSON number ("42" gives 42) and any other id is quoted.
                    // A login that LooksLikeIp accepts becomes "". The fields msg and created are
                    // renamed message and createdAt.
                    sb.Append("{\"id\":").Append(long.TryParse(id, out var numericId) ? numericId.ToString() : SimpleJson.Quote(id))
                        .Append(",\"login\":").Append(SimpleJson.Quote(GuestNickname.LooksLikeIp(reply.GetString("login")) ? "" : reply.GetString("login") ?? ""))
                        .Append(",\"nickname\":").Append(SimpleJson.Quote(reply.GetString("nickname") ?? ""))
                        .Append(",\"message\":").Append(SimpleJson.Quote(reply.GetString("msg") ?? ""))
                        .Append(",\"createdAt\":").Append(SimpleJson.Quote(reply.GetString("created") ?? ""))
                        .Append('}');
                });
                Error = null;
                // The loaded list's length replaces the summary count, so the count for this root
                // matches the replies shown.
                _replyCounts[rootId] = items.Count;
            }
        }

        /// <summary>The objects of a JSON array reply; null when the reply is not one.</summary>
        private static List<SimpleJson> ParseArray(string text)
        {
            // Rejects any reply whose first non-space character is not '[' before parsing.
            if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] != '[') { return null; }
            try
            {
                // The array is wrapped as the "items" field of an object, so Parse and GetList can
                // read it.
                var list = SimpleJson.Parse("{\"items\":" + text + "}")?.GetList("items");
                if (list == null) { return null; }
                var items = new List<SimpleJson>();
                foreach (var item in list)
                {
                    // Elements that are not objects, such as bare numbers or strings, are left
                    // out.
                    if (item is SimpleJson obj) { items.Add(obj); }
                }
                return items;
            }
            catch (FormatException)
            {
                // A FormatException from parsing is reported as null, the same as a reply that is
                // not an array.
                return null;
            }
        }
    }
}
