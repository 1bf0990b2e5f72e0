// Stand-in for Unity's HideInInspector: a serialized field the inspector does not show (no inspector here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }
}
