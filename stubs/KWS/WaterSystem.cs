// Stands in for the water-rendering asset's WaterSystem: the component marking a water surface object (rendering is inert here).
using UnityEngine;

namespace KWS {
	/// <summary>
	/// A water surface. Its object's transform places the water; drawing it is left to the
	/// renderer, which this build does not have.
	/// </summary>
	public class WaterSystem : MonoBehaviour {
	}
}
