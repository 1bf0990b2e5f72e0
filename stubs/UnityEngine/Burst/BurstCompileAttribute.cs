// Stand-in for Unity.Burst's BurstCompile attribute: marks code for the Burst compiler, which plain .NET runs as is.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }
}
