using UnityEngine;

namespace SOA
{
    /// <summary>
    /// A flag kept in an asset, so scenes and code share one value.
    /// </summary>
    public class BoolVar : ScriptableObject
    {
        public bool Value;
    }
}
