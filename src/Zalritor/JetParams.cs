using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A jet's launch state: whether it stands on its carrier's runway, and whether turbo runs
	/// by itself there.
	/// </summary>
	public class JetParams : MonoBehaviour {
		public AircraftCarrier aircraftCarrier;
		public bool isOnRunway;
		public bool autoTurboOnRunway = true;
	}
}
