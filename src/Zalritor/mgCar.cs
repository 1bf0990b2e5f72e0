using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor {
	/// <summary>
	/// A drivable vehicle. The client steers it from the keyboard, a bot from its brain, and a
	/// remote car from the network stream; the vehicle controller turns throttle and steer into
	/// forces. It also keeps the turbo juice, speed readings, race result and lake state.
	/// </summary>
	public class mgCar : PlayerEntity {
		public PentityType pentityType = PentityType.Car;
		public JetParams jetParams;

		/// <summary>
		/// Driver input, -1..1. engineThrottle is what the engine gets: zero while frozen or dead.
		/// </summary>
		public float throttle { get; set; }
		public float engineThrottle;
		public float steer;
		public float prevSteerDir;
		public bool turboActive;
		internal bool turboDesired;
		/// <summary>
		/// Turbo state received for a remote car.
		/// </summary>
		[System.NonSerialized] public bool muTurboActive;

		[Header("Handling")]
		public float throttleCoef = 20;
		public float turboThrottleCoef = 30;
		public float airTurboCoef = 1;
		public float steerCoef = 0.1f;
		public float rotSpeedToVelCoef = 0.005f;
		public bool canSteerInAir;
		public float airSteerFrict = 0.5f;
		public float groundFrict = 0.99f;
		public float airFrict = 0.999f;
		public float waterFrict = 0.98f;
		public float extraGrav;
		public float jumpForce = 10;
		public float jumpInitForce = 20;
		public int maxJumpFrames = 10;
		public bool rollStuntEnabled;

		[Header("Turbo")]
		public float turboJuice = 100;
		public float turboJuiceRechargeRate = 10;
		public float startTurboCost = 5;
		public float turboJuicePressedBenefit = 1;
		public float turboJuicePressedTimeCap = 1;

		[System.NonSerialized] public int wheelsOnGround;
		[System.NonSerialized] public int prevWheelsOnGround;
		[System.NonSerialized] public Vector3 relativeVelocity;
		[System.NonSerialized] public float curVelMag;
		[System.NonSerialized] public float curSpeed;
		[System.NonSerialized] public float apparentVel;
		[System.NonSerialized] public float recordSpeed;
		[System.NonSerialized] public bool isInLake;
		[System.NonSerialized] public float underwaterDepth;

		/// <summary>
		/// Finishing place in a race; 999 until the car finishes.
		/// </summary>
		[System.NonSerialized] public int rankWon = 999;
		[System.NonSerialized] public double rankWonElapsedTime;

		float authoredThrottleCoef = -1, authoredTurboThrottleCoef, authoredTurboRecharge;

		public override void init() {
			base.init();
			if (authoredThrottleCoef < 0) {
				authoredThrottleCoef = throttleCoef;
				authoredTurboThrottleCoef = turboThrottleCoef;
				authoredTurboRecharge = turboJuiceRechargeRate;
			}
		}

		public override void insertPlayer(Player newPlayer, bool isMine) {
			base.insertPlayer(newPlayer, isMine);
			newPlayer.drivingCar = this;
			if (newPlayer.soldier != null && newPlayer.soldier != this) newPlayer.soldier.gameObject.SetActive(false);
		}

		/// <summary>
		/// The driver leaves: back on foot beside the car when it has a soldier.
		/// </summary>
		public void ejectPlayer() {
			Player driver = player;
			if (driver == null) return;
			player = null;
			throttle = 0;
			steer = 0;
			turboDesired = false;
			driver.drivingCar = null;
			driver.curEntity = driver.soldier;
			if (driver.soldier != null) {
				driver.soldier.gameObject.SetActive(true);
				driver.soldier.tf.position = tf.position + tf.right * 4f;
			}
		}

		public override void assignUpgrades(int[] levels) {
			base.assignUpgrades(levels);
			if (GameData.s == null) return;
			GameSettings settings = GameData.s.settings;
			throttleCoef = authoredThrottleCoef * (1 + upgradeLevels[0] * settings.speedUpgradeInfluence);
			turboThrottleCoef = authoredTurboThrottleCoef + upgradeLevels[5] * settings.turboInfluence;
			turboJuiceRechargeRate = authoredTurboRecharge * (1 + upgradeLevels[6] * settings.turboRechargeInfluence);
		}

		/// <summary>
		/// Back to the home spawn, still, for the next soccar round.
		/// </summary>
		public void beginNextSoccarRound() {
			if (homeBase != null) initPos(homeBase.spawnTF);
			throttle = 0;
			steer = 0;
		}

		protected override void FixedUpdate() {
			base.FixedUpdate();
			prevWheelsOnGround = wheelsOnGround;
			if (player != null && player.isClient && !player.isBot) readClientInput();

			if (player != null && !player.isClient && !player.isBot && Game.isMultiplayer) {
				turboActive = muTurboActive;
			} else {
				updateTurbo(Time.fixedDeltaTime);
			}
			engineThrottle = isFrozen || !isAlive ? 0 : throttle;

			if (rb == null) return;
			relativeVelocity = tf.InverseTransformDirection(rb.linearVelocity);
			curVelMag = rb.linearVelocity.magnitude;
			curSpeed = relativeVelocity.z;
			apparentVel = curVelMag * (GameData.s != null ? GameData.s.settings.worldScaleCoef : 1f);
			if (curSpeed > recordSpeed) recordSpeed = curSpeed;
			if (extraGrav != 0 && !rb.isKinematic) rb.AddForce(Vector3.down * extraGrav, ForceMode.Acceleration);
			if (isInLake && underwaterDepth > 0 && !rb.isKinematic) rb.linearVelocity *= waterFrict;
		}

		void readClientInput() {
			if (GameplayInputGate.IsBlockedForCurrentGame || !isAlive) {
				throttle = 0;
				steer = 0;
				turboDesired = false;
				return;
			}
			throttle = Input.GetAxis("Vertical");
			steer = Input.GetAxis("Horizontal");
			turboDesired = InputManager.s != null && InputManager.s.GetTurbo();
			if (throttle != 0 || steer != 0) player.timeOfLastActivity = Time.time;
		}

		/// <summary>
		/// Starting the turbo costs startTurboCost; it then burns juice until released or empty,
		/// and juice recharges while it is off.
		/// </summary>
		void updateTurbo(float dt) {
			bool wanted = turboDesired && isAlive && !isFrozen;
			if (wanted && !turboActive && turboJuice >= startTurboCost) {
				turboJuice -= startTurboCost;
				turboActive = true;
			} else if (!wanted || turboJuice <= 0) {
				turboActive = false;
			}
			turboJuice = Mathf.Clamp(turboJuice + (turboActive ? -turboJuiceBurnRate : turboJuiceRechargeRate) * dt, 0, 100);
		}
	}
}
