using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Holds a streamed map's loaded content for the match; killed when the room is left.
	/// </summary>
	public class StreamBundle : MonoBehaviour {
		public void kill() {
			Destroy(gameObject);
			Resources.UnloadUnusedAssets();
		}
	}
}
