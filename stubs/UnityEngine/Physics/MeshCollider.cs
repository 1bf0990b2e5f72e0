// Stand-in for Unity's MeshCollider: the mesh it collides with; its bounds are the mesh's, following the transform.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds => sharedMesh != null ? WorldBounds(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }
}
