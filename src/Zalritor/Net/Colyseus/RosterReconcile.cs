/*
 * Matches an incoming roster entry against the known roster by actor id. An unknown actor is
 * added, and a known actor with the same network id is ignored. A known actor with a different
 * network id is rekeyed, and the decision carries the stale id to replace.
 */
namespace Zalritor.Net.Colyseus
{
    public static class RosterReconcile
    {
        public enum Action
        {
            Add,
            Ignore,
            Rekey
        }

        public readonly struct RosterEntry
        {
            public readonly int actorId;
            public readonly int networkId;
            public RosterEntry(int actorId, int networkId)
            {
                this.actorId = actorId; this.networkId = networkId;
            }
        }

        public readonly struct Decision
        {
            public readonly Action Action;
            public readonly int StaleNetworkId;
            public readonly int NewNetworkId;
            public Decision(Action action, int staleNetworkId, int newNetworkId)
            {
                Action = action; StaleNetworkId = staleNetworkId; NewNetworkId = newNetworkId;
            }
        }

        public static Decision Decide(System.Collections.Generic.IEnumerable<RosterEntry> existing, int incomingActorId, int incomingNetworkId)
        {
            // A non-positive actor id or a null roster skips matching and always gives Add, with
            // stale id 0.
            if (incomingActorId <= 0 || existing == null)
                return new Decision(Action.Add, 0, incomingNetworkId);

            foreach (var known in existing)
            {
                if (known.actorId != incomingActorId) continue;
                if (known.networkId == incomingNetworkId)
                    return new Decision(Action.Ignore, known.networkId, incomingNetworkId);
                // Only the first entry with this actor id is checked. For example, known (7, 12)
                // and incoming (7, 15) give Rekey from 12 to 15.
                return new Decision(Action.Rekey, known.networkId, incomingNetworkId);
            }
            return new Decision(Action.Add, 0, incomingNetworkId);
        }
    }
}
