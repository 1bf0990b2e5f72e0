/*
 * Spawns physics debris from the prefab, or a plain cube without one, capping live chunks at
 * maxChunks by destroying the oldest queued chunk first; each chunk also dies after lifeTime
 * seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Flying debris chunks from explosions, capped at maxChunks alive (the oldest goes first),
	/// each removed after lifeTime seconds.
	/// </summary>
	public class DebriManager : MonoBehaviour {
		public static DebriManager s;
		public GameObject debriPrefab;
		public int maxChunks = 60;
		public float lifeTime = 5;
		readonly Queue<GameObject> chunks = new Queue<GameObject>();

		void Awake() {
			s = this;
		}

		public void spawnDebri(Vector3 pos, float size, Vector3 velocity) {
			while (chunks.Count >= maxChunks) {
				GameObject oldest = chunks.Dequeue();
				// A chunk already destroyed by its lifeTime timer stays queued and compares equal
				// to null, so it is only dequeued.
				if (oldest != null) Destroy(oldest);
			}
			GameObject chunk = debriPrefab != null ? Instantiate(debriPrefab, pos, Random.rotation) : GameObject.CreatePrimitive(PrimitiveType.Cube);
			chunk.transform.position = pos;
			chunk.transform.localScale = Vector3.one * size;
			Rigidbody body = chunk.GetComponent<Rigidbody>();
			if (body == null) body = chunk.AddComponent<Rigidbody>();
			body.linearVelocity = velocity;
			chunks.Enqueue(chunk);
			Destroy(chunk, lifeTime);
		}
	}
}
