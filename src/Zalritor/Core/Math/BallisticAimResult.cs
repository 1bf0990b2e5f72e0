/*
 * Plain field holder for one aiming solution: hittability, aim point, direction, flight time,
 * elevation and arc.
 */
namespace Zalritor.Core.Math
{
    using UnityEngine;

    public struct BallisticAimResult
    {
        public bool canHit;
        public Vector3 aimPoint;
        public Vector3 aimDirection;
        public float timeOfFlight;
        public float launchElevationDeg;
        public bool isHighArc;
    }
}
