// Stand-in for Unity's BoxCollider: a box's centre and size; its bounds follow the transform.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBounds(transform, center, size);
    }
}
