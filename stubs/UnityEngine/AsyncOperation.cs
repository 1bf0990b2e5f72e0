// Stand-in for Unity's AsyncOperation: an engine operation finishing over frames (scene loads, resource loads, web requests).
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Runs at once when added to an operation that has already finished, as in Unity.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value?.Invoke(this);
                else completedHandlers += value;
            }
            remove => completedHandlers -= value;
        }

        /// <summary>Marks the operation done and raises completed (call it on the main thread).</summary>
        internal void Finish()
        {
            if (isDone) return;
            progress = 1f;
            isDone = true;
            var handlers = completedHandlers;
            completedHandlers = null;
            try { handlers?.Invoke(this); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
