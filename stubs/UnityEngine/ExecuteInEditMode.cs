// Stand-in for Unity's ExecuteInEditMode: a script that also runs in the editor (the player here always runs it).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }
}
