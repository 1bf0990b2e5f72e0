using System;
using System.Collections.Generic;

namespace Zalritor.QA
{
    /// <summary>
    /// Counts over a roster of (actorId, isBot, nickname) entries, as the roster probes report
    /// them. A duplicate flag is set when fewer distinct values exist than entries.
    /// </summary>
    public sealed class RosterSummary
    {
        public int total;
        public int humans;
        public int bots;
        public int distinctActors;
        public bool hasDuplicateActor;
        public int distinctNames;
        public bool hasDuplicateName;

        public static RosterSummary Summarize(List<(int actorId, bool isBot, string nickname)> roster)
        {
            var summary = new RosterSummary();
            if (roster == null) { return summary; }
            var actors = new HashSet<int>();
            // Names are compared ordinally, so "Ann" and "ann" count as two names.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in roster)
            {
                summary.total++;
                if (entry.isBot) { summary.bots++; } else { summary.humans++; }
                actors.Add(entry.actorId);
                names.Add(entry.nickname ?? "");
            }
            summary.distinctActors = actors.Count;
            summary.hasDuplicateActor = actors.Count < summary.total;
            summary.distinctNames = names.Count;
            summary.hasDuplicateName = names.Count < summary.total;
            return summary;
        }
    }
}
