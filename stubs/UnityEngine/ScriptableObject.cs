// Stand-in for Unity's ScriptableObject: a data asset; CreateInstance runs its Awake and OnEnable.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Objects.RegisterAsset(so);
            Lifecycle.ScriptableCreated(so);
            return so;
        }
    }
}
