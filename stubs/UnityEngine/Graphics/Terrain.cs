// Stand-in for Unity's Terrain: drawing settings kept as plain state; with no heightmap the ground is flat.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public bool drawInstanced { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;
        public float detailObjectDistance { get; set; } = 80f;
        public float detailObjectDensity { get; set; } = 1f;
        public float treeDistance { get; set; } = 5000f;
        public float treeBillboardDistance { get; set; } = 50f;

        // The enabled terrains on active objects, in creation order.
        public static Terrain[] activeTerrains
        {
            get
            {
                var found = new List<Terrain>();
                foreach (var t in FindObjectsOfType<Terrain>())
                    if (t.isActiveAndEnabled) found.Add(t);
                return found.ToArray();
            }
        }

        public static Terrain activeTerrain { get { var all = activeTerrains; return all.Length > 0 ? all[0] : null; } }

        // Height above the terrain's own origin; no heightmap is loaded here, so the surface lies at 0.
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}
