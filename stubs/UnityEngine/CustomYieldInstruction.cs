// Stand-in for Unity's CustomYieldInstruction: keeps a coroutine waiting while keepWaiting is true, checked every frame.
using System.Collections;

namespace UnityEngine
{
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
}
