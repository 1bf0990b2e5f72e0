using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Marks an off-road car's suspension; its springs live on the car's wheel colliders.
	/// </summary>
	public class SuspensionOffroadCar : MonoBehaviour {
	}
}
