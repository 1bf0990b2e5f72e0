// Stands in for the tank vehicle-physics asset's RTCTankController: engine tuning plus the live throttle, fuel, slip and wheel state.
using UnityEngine;

/// <summary>
/// Drives the tank's left and right wheel colliders from the throttle: torque is the throttle
/// times engineTorque while fuel is fed and the tank is under maxSpeed; wheelSlip is how far the
/// wheels spin faster than the tank moves.
/// </summary>
public class RTCTankController : MonoBehaviour {
	public WheelCollider[] wheelColliders_L = new WheelCollider[0];
	public WheelCollider[] wheelColliders_R = new WheelCollider[0];
	public float engineTorque = 2000;
	public float maxSpeed = 60;
	public float minEngineRPM = 800;
	public float maxEngineRPM = 4000;
	public float airTurboFrict = 0.998f;
	[System.NonSerialized] public float throttle;
	[System.NonSerialized] public float fuelInput;
	[System.NonSerialized] public float wheelSlip;

	Rigidbody body;

	void Awake() {
		body = GetComponent<Rigidbody>();
	}

	void FixedUpdate() {
		fuelInput = Mathf.Abs(throttle);
		float speed = body != null ? body.linearVelocity.magnitude : 0f;
		float torque = speed < maxSpeed ? throttle * engineTorque : 0f;
		float wheelSpeed = 0f;
		int wheels = 0;
		foreach (WheelCollider[] side in new[] { wheelColliders_L, wheelColliders_R }) {
			foreach (WheelCollider wheel in side) {
				if (wheel == null) continue;
				wheel.motorTorque = torque;
				wheelSpeed += Mathf.Abs(wheel.rpm) * 2f * Mathf.PI * wheel.radius / 60f;
				wheels++;
			}
		}
		wheelSlip = wheels > 0 ? Mathf.Max(0f, wheelSpeed / wheels - speed) : 0f;
	}
}
