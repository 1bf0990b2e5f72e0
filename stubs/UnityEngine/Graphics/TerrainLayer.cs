// Stand-in for Unity's TerrainLayer: one painted layer of a terrain.
namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
    }
}
