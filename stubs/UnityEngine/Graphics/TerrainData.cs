// Stand-in for Unity's TerrainData: a terrain's layers, kept as plain state.
namespace UnityEngine
{
    public sealed class TerrainData : Object
    {
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
    }
}
