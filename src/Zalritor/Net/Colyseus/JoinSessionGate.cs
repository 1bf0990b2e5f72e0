namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Pure state for one load sequence. The epoch changes whenever a newer intent
    /// invalidates this sequence.
    /// </summary>
    public sealed class JoinSessionGate
    {
        public bool JoinInFlight { get; private set; }
        public int SessionEpoch { get; private set; }

        public bool TryBeginJoin()
        {
            // Only one join at a time is allowed. EndJoin must run on every outcome, or later
            // joins are refused.
            if (JoinInFlight) return false;
            JoinInFlight = true;
            return true;
        }

        public void EndJoin() => JoinInFlight = false;

        public void InvalidateSession() => SessionEpoch++;

        /// <summary>
        /// Install a join result only if no InvalidateSession ran after the epoch was captured at
        /// join start.
        /// </summary>
        public bool ShouldInstall(int epochAtJoinStart) => SessionEpoch == epochAtJoinStart;
    }
}
