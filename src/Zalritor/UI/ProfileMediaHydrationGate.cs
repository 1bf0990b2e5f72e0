using System;
using System.Collections.Generic;

namespace Zalritor.UI
{
    /// <summary>Lets the saved avatar and banner be fetched once per login until Clear (on logout).</summary>
    public sealed class ProfileMediaHydrationGate
    {
        private readonly HashSet<string> _claimed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True the first time for a login; false for a blank login or a repeat.</summary>
        public bool TryClaim(string login)
        {
            if (string.IsNullOrWhiteSpace(login)) { return false; }
            return _claimed.Add(login);
        }

        public void Clear()
        {
            _claimed.Clear();
        }
    }
}
