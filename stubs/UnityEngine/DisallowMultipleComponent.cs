// Stand-in for Unity's DisallowMultipleComponent: a component that a game object holds at most once.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }
}
