// Stand-in for Unity's MinAttribute: the lowest value the inspector allows a field (not enforced at runtime, as in Unity).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class MinAttribute : PropertyAttribute
    {
        public readonly float min;

        public MinAttribute(float min) { this.min = min; }
    }
}
