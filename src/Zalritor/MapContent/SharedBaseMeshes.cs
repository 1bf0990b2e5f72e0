/*
 * Supplies render and collision meshes from a Resources asset and assigns them to an object's mesh
 * filter and collider when it wakes.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;
namespace Zalritor.MapContent {
    public sealed class SharedBaseMeshes : ScriptableObject {
        public const string ResourceKey = "SharedBaseMeshes";
        public Mesh renderMesh;
        public Mesh collisionMesh;
        /// <summary>
        /// Throws instead of returning partial data when the asset or either mesh is missing.
        /// </summary>
        public static SharedBaseMeshes LoadRequired() {
            var meshes = Resources.Load<SharedBaseMeshes>(ResourceKey);
            if (meshes == null || meshes.renderMesh == null || meshes.collisionMesh == null)
                throw new InvalidOperationException("Shared base render/collision meshes are missing from the core player.");
            return meshes;
        }
    }
    /// <summary>
    /// Runs early in Awake order and requires both components, so GetComponent finds them; Preserve
    /// keeps the class from code stripping.
    /// </summary>
    [Preserve]
    [DefaultExecutionOrder(-10000)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter), typeof(MeshCollider))]
    public sealed class SharedBaseMeshBinding : MonoBehaviour {
        void Awake() {
            RestoreMeshes();
        }
        public void RestoreMeshes() {
            var meshes = SharedBaseMeshes.LoadRequired();
            GetComponent<MeshFilter>().sharedMesh = meshes.renderMesh;
            GetComponent<MeshCollider>().sharedMesh = meshes.collisionMesh;
        }
    }
}
