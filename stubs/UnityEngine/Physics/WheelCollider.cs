// Stand-in for Unity's WheelCollider: wheel inputs kept as plain state; with no simulation the wheel never touches ground.
namespace UnityEngine
{
    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float motorTorque { get; set; }
        public float steerAngle { get; set; }
        public bool isGrounded => false;
        public float rpm => 0f;
    }
}
