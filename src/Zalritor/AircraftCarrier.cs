using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Where a jet spawns: at the start of the carrier's runway.
	/// </summary>
	public class AircraftCarrier : MonoBehaviour {
		public Transform runwayStartTF;

		public void init(mgCar jet) {
			jet.initPos(runwayStartTF != null ? runwayStartTF : transform);
			if (jet.jetParams != null) jet.jetParams.isOnRunway = true;
		}
	}
}
