/*
 * Prepares RPC arguments for the wire by replacing each NetworkPlayer with a dictionary of its
 * identity fields and custom properties, while other values pass through unchanged. PlayerFromWire
 * rebuilds a NetworkPlayer from a JSON token of that shape.
 */
using Colyseus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;

namespace Zalritor.Net.Colyseus
{
    internal static class RpcArguments
    {
        public static object[] ToWire(object[] arguments)
        {
            // Null input becomes an empty array, not null.
            if (arguments == null) return System.Array.Empty<object>();
            var wire = new object[arguments.Length];
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i] is NetworkPlayer p)
                {
                    var props = new Dictionary<string, object>();
                    // Keys are turned into strings so the nested dictionary is string-keyed.
                    // Values are copied without conversion.
                    foreach (DictionaryEntry e in p.CustomProperties)
                        props[e.Key.ToString()] = e.Value;
                    wire[i] = new Dictionary<string, object>
                    {
                        ["ID"] = p.ActorId,
                        ["NickName"] = p.NickName,
                        ["UserId"] = p.UserId,
                        ["IsMasterClient"] = p.IsMasterClient,
                        ["IsLocal"] = p.IsLocal,
                        ["CustomProperties"] = props,
                    };
                    continue;
                }
                wire[i] = arguments[i];
            }
            return wire;
        }

        public static NetworkPlayer PlayerFromWire(JToken token)
        {
            return new NetworkPlayer
            {
                ActorId = token.Value<int?>("ID") ?? token.Value<int?>("ActorId") ?? 0,
                NickName = token.Value<string>("NickName") ?? token.Value<string>("name") ?? "",
                UserId = token.Value<string>("UserId") ?? "",
                IsMasterClient = token.Value<bool?>("IsMasterClient") ?? false,
                IsLocal = token.Value<bool?>("IsLocal") ?? false,
                CustomProperties = token["CustomProperties"]?.ToObject<NetworkProperties>()
                    ?? token["customProperties"]?.ToObject<NetworkProperties>()
                    ?? new NetworkProperties(),
            };
        }
    }
}
