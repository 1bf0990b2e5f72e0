// Stand-in for Unity's Coroutine: the handle StartCoroutine returns, and the state the scheduler keeps for it.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal readonly string MethodName;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Stopped, Finished;
        internal Coroutines.Wait Waiting;
        internal int YieldFrame, Serial;
        internal float ResumeAt;
        internal Coroutine Awaited;
        internal AsyncOperation Operation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            Owner = owner;
            Root = routine;
            MethodName = methodName;
            Stack.Push(routine);
        }
    }
}
