// Stand-in for Unity's Scene: a handle to a loaded (or once loaded) scene.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handleValue;

        internal Scene(int handle) { handleValue = handle; }

        public int handle => handleValue;
        public string name => Scenes.Get(handleValue)?.Name;
        public string path => Scenes.Get(handleValue)?.Path;
        public int buildIndex => Scenes.Get(handleValue)?.BuildIndex ?? -1;
        public bool isLoaded => Scenes.Get(handleValue)?.Loaded ?? false;
        /// <summary>
        /// A fixed false in this stub; Unity reports whether the scene has been modified.
        /// </summary>
        public bool isDirty => false;
        public int rootCount => Objects.Roots(handleValue).Count;

        public bool IsValid() => Scenes.Get(handleValue) != null;

        public GameObject[] GetRootGameObjects() => Objects.Roots(handleValue).ToArray();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(Objects.Roots(handleValue));
        }

        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
        public override bool Equals(object other) => other is Scene s && s.handleValue == handleValue;
        public override int GetHashCode() => handleValue;
    }
}
