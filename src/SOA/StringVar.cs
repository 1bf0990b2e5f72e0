using UnityEngine;

namespace SOA
{
    /// <summary>
    /// A string kept in an asset, so scenes and code share one value.
    /// </summary>
    public class StringVar : ScriptableObject
    {
        public string Value;
    }
}
