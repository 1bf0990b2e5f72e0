// Stand-in for URP's ScriptableRendererFeature: a renderer feature that can be switched on and off.
namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;

        public void SetActive(bool active) => isActive = active;
    }
}
