// Stand-in for Unity's ExecuteAlways: a script that also runs in the editor (the player here always runs it).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute
    {
    }
}
