// Stands in for the Colyseus client's message encoding of plain structs (vectors, rotations): their public fields only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Serialization;

namespace Colyseus
{
    /// <summary>
    /// Structs go on the wire as their public fields (a vector as {x, y, z}); computed properties
    /// such as a vector's normalized copy are left out. Everything else serializes as usual.
    /// </summary>
    sealed class WireContractResolver : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            if (objectType.IsValueType && !objectType.IsPrimitive && !objectType.IsEnum)
                return objectType.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList();
            return base.GetSerializableMembers(objectType);
        }
    }
}
