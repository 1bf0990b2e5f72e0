/*
 * Drives an off-road car by setting WheelCollider torque and steering and by changing the
 * Rigidbody's forces, yaw rate and velocity directly. Each FixedUpdate takes inputs and tuning
 * from mgCar and writes wheelsOnGround and prevSteerDir back to it. The step counts grounded
 * wheels and sets motor torque and steering. It then damps spin when wheels lose contact, adds
 * throttle and turbo force, rebuilds the yaw rate and applies ground or air friction. Start caches
 * the components and sets the center of mass, and FixedUpdate needs those references.
 */
using System;
using UnityEngine;

namespace Zalritor
{
	/// <summary>
	/// Per-wheel settings; only wheels flagged Steering get a steer angle.
	/// </summary>
	[Serializable]
	public class Offroad_Wheel {
		public WheelCollider wheelCollider;
		public bool Steering;
		public float brakeTorq;
	}
		
	public class OffroadCarController : ExposableMonobehaviour {
		/// <summary>
		/// Spin removed per wheel that leaves the ground in one step: 0.4 with two wheels leaving
		/// gives coef 1 - 0.1*2 = 0.8.
		/// </summary>
		[Range(0, 1)] public float dampAngVelOnWheelsOff;
		/// <summary>
		/// Extra factor on horizontal velocity while airborne with turbo, on top of airFrict.
		/// </summary>
		public float airTurboFrict = 0.998f;
		
		/// <summary>
		/// Divides the vertical part of the drive force when the nose points up: forward.y 0.5 with
		/// 1.8 divides it by 1.9.
		/// </summary>
		public float upwardGripBias = 1.8f;
		public float extraAirGrav;
		
		[Space(10)]
		public float tireAngle = 40.0f;
		/// <summary>
		/// Steer input adds to the yaw rate only while its magnitude is below this.
		/// </summary>
		public float maxSteerVel = 10;
		public float yRotDampCoef = 0.8f;
		
		public Offroad_Wheel[] Wheels;
		
		private mgCar car;
		public float MotorPower;
		public Transform CenterOfMass;
		
		Rigidbody rb;
		SuspensionOffroadCar suspension;
				
		private float steerAngle;
		
		void Start() {
			car = GetComponent<mgCar>();
			rb = GetComponent<Rigidbody>();
			suspension = GetComponent<SuspensionOffroadCar>();
			
			SetCenterOfMass();
		}
		
		void FixedUpdate() {
			car.wheelsOnGround = 0;
					
			foreach (Offroad_Wheel wheel in Wheels) {
				if (wheel.wheelCollider.isGrounded) car.wheelsOnGround++;
				wheel.wheelCollider.motorTorque = car.engineThrottle * MotorPower;
				// Holds the raw steer input, not the tire angle, and is reused for yaw below.
				steerAngle = car.steer;
				if (wheel.Steering) {
					wheel.wheelCollider.steerAngle = steerAngle * tireAngle;
				}
			}
			
			if (dampAngVelOnWheelsOff > 0 && car.wheelsOnGround < car.prevWheelsOnGround ) {
				int wheelsOff = car.prevWheelsOnGround - car.wheelsOnGround;
				float coef = 1f - dampAngVelOnWheelsOff / 4 * wheelsOff;
				car.rb.angularVelocity *= coef;
			}
			
			if (car.wheelsOnGround > 0) {
				// Scaling by mass makes the resulting acceleration independent of the car's mass.
				Vector3 accel = car.tf.forward  * car.engineThrottle * rb.mass * car.throttleCoef;
				if (car.tf.forward.y > 0) {
					accel.y /= (1 + car.tf.forward.y * upwardGripBias );
				}
				rb.AddForce (accel);
			}
			
			if (car.turboActive) {
				float absForwardSpeed = Mathf.Abs(car.relativeVelocity.z);
				// Air turbo weakens with forward speed: coefficient 1 at speed 10 gives 5, at
				// speed 90 gives 1.
				float airTurboCoef = car.airTurboCoef * 100 / (absForwardSpeed + 10);
				float coef = car.wheelsOnGround > 0 ? 1 : airTurboCoef;
				Vector3 accel = car.tf.forward * rb.mass * coef * car.turboThrottleCoef;
				if (car.wheelsOnGround > 0) {
					if ( car.tf.forward.y > 0) {
						accel.y /= (1 + car.tf.forward.y * upwardGripBias );
					}
				}
				car.rb.AddForce (accel);
			}

			Vector3 localAngVel = transform.InverseTransformDirection(rb.angularVelocity);
			
			float zeroSpeedDampCoef = 1f;
			float steerDirCoef = 1;
			if (car.wheelsOnGround == 0) {
				// Airborne yaw is kept, scaled by airSteerFrict, only if the car can steer in the
				// air; otherwise it is zeroed below.
				zeroSpeedDampCoef = (car.canSteerInAir) ? car.airSteerFrict : 0;
				
				if (extraAirGrav != 0) {
					rb.AddForce (Vector3.down * extraAirGrav, ForceMode.Acceleration);
				}
			} else {
				// steerDirCoef becomes -1 exactly when throttle is negative, which mirrors
				// steering in reverse; every other case leaves 1.
				if (car.throttle == 0 && Mathf.Sign (car.prevSteerDir) == Mathf.Sign (car.steer)) {
				} else if (car.throttle >= 0 && car.relativeVelocity.z > 0) {
					steerDirCoef = 1;
				} else {
					if ( car.throttle < 0 ) {
						steerDirCoef = -1;
					}
				}
				car.prevSteerDir = car.steer;
				
			}
			car.prevSteerDir = car.steer;
			

			// Faster cars turn slower: speed 20 with coefficient 0.02 gives 0.6; the floor keeps
			// the factor from reaching zero or flipping sign.
			float speedDampCoef = 1 - ( Mathf.Abs(car.relativeVelocity.z) * car.rotSpeedToVelCoef );
			speedDampCoef = Mathf.Max(speedDampCoef, 0.001f);
			
			if (Mathf.Abs(localAngVel.y) < maxSteerVel) {
				localAngVel.y += steerAngle * steerDirCoef * car.steerCoef;
			}
			localAngVel.y *= yRotDampCoef;
			
			localAngVel.y *= speedDampCoef * zeroSpeedDampCoef;
			
			rb.angularVelocity = transform.TransformDirection (localAngVel);
			
			if (car.wheelsOnGround > 0) {
				Vector3 localVel = transform.InverseTransformVector(rb.linearVelocity);
				// Only the local sideways and forward parts are damped, so gravity's vertical
				// effect is untouched.
				localVel.x *= car.groundFrict;
				localVel.z *= car.groundFrict;
				rb.linearVelocity = (transform.TransformVector(localVel));
			}
			
			if (car.wheelsOnGround == 0) {
				Vector3 vel = rb.linearVelocity;
				// In the air, world X and Z are damped instead of local axes.
				vel.x *= car.airFrict;
				vel.z *= car.airFrict;
				if (car.turboActive) {
					vel.x *= airTurboFrict;
					vel.z *= airTurboFrict;
				}
				rb.linearVelocity = (vel);
			}
		}
		
		void SetCenterOfMass() {
			if (CenterOfMass == null) {
				return;
			}
			// Without an assigned point the Rigidbody keeps its own center of mass; a matching one
			// is left as is.
			if (transform.InverseTransformPoint(this.CenterOfMass.position) == rb.centerOfMass) {
				return;
			}
			rb.centerOfMass = transform.InverseTransformPoint (CenterOfMass.transform.position);

		}
	}
}
