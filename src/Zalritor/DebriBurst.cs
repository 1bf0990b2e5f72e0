/*
 * Spawns debris through DebriManager.s once on Start. It always spawns maxChunks pieces, each at a
 * random offset inside a cube of half-width area around this object.
 */
using UnityEngine;

namespace Zalritor {
	public class DebriBurst : MonoBehaviour {
		public int minChunks = 4;
		public int maxChunks = 8;
		public float area = 1;
		public float chunkSize = 1;
		public float velocity = 100;
		public float rndVelMag = 3;

		void Start() {
			var tr = transform;
			for (var i = 0; i < maxChunks; i++) {
				var rndX = Random.Range(-area, area);
				var rndY = Random.Range(-area, area);
				var rndZ = Random.Range(-area, area);
				var rndPos = new Vector3(rndX, rndY, rndZ);
				var pos = tr.position + rndPos;
				// The size factor and the velocity factor each fall between 0.1 and 1.1. Velocity
				// combines an upward push with an outward push along the chunk's own offset.
				DebriManager.s.spawnDebri(pos, chunkSize * (Random.value + 0.1f), (tr.up * velocity + rndPos * rndVelMag) * (Random.value + 0.1f));
			}
		}
	}
}
