/*
 * Plain field holder for one aiming request: shooter position and muzzle speed, gravity, target
 * motion, elevation cap, lifetime, drag and arc preference.
 */
namespace Zalritor.Core.Math
{
    using UnityEngine;

    public struct BallisticQuery
    {
        public Vector3 firePos;
        public float muzzleSpeed;
        public Vector3 gravity;
        public Vector3 targetPos;
        public Vector3 targetVel;
        public Vector3 targetAccel;
        public float maxElevationDeg;
        public float projectileLife;
        public float linearDrag;
        public bool preferLowArc;
    }
}
