using UnityEngine;

namespace SOA
{
    /// <summary>
    /// A whole number kept in an asset, so scenes and code share one value.
    /// </summary>
    public class IntVar : ScriptableObject
    {
        public int Value;
    }
}
