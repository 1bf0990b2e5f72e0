using System;

namespace Zalritor.Net
{
    /// <summary>
    /// Marks a method that RPCs may call by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public class NetworkRpc : Attribute
    {
    }
}
