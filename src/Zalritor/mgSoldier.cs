using UnityEngine;
using UnityEngine.Events;
using Zalritor.UI.Modal;

namespace Zalritor {
	/// <summary>
	/// A player on foot. Its movement inputs come from the keyboard for the client and from the
	/// network stream for the others; it carries a gun inventory and a grenade thrower, and can
	/// leave the car its player drives.
	/// </summary>
	public class mgSoldier : PlayerEntity {
		[System.Serializable]
		public class Controller {
			public float inputVertical;
			public float inputSideways;
			public bool inputIsSprinting;
			public bool inputIsJumping;
			public bool inputIsCrouching;
		}

		[System.Serializable]
		public class WeaponSelector {
			/// <summary>
			/// Time since level load of the last grenade throw.
			/// </summary>
			public float lastGrenadeThrowTime = -10;
		}

		/// <summary>
		/// Leaving a car as this soldier.
		/// </summary>
		public class Driver {
			readonly mgSoldier soldier;

			public Driver(mgSoldier soldier) {
				this.soldier = soldier;
			}

			/// <summary>
			/// The client leaves the car it drives: the room is told, then the soldier steps out.
			/// </summary>
			public void clientExitCar(bool carIsExploding) {
				mgCar car = soldier.player != null ? soldier.player.drivingCar : null;
				if (car == null) return;
				NetCar netCar = car.GetComponent<NetCar>();
				if (netCar != null) netCar.exitCar(car, carIsExploding);
				car.ejectPlayer();
			}
		}

		public float walkSpeed = 6;
		public float sprintCoef = 1.6f;
		public GunventoryClient gunventory;
		public GrenadeThrower grenadeThrower;
		public Controller controller = new Controller();
		public WeaponSelector realWeaponSelector = new WeaponSelector();
		public Driver driver;
		public UnityEvent OnPlayerInserted = new UnityEvent();

		protected override void Awake() {
			base.Awake();
			driver = new Driver(this);
			if (gunventory == null) gunventory = GetComponentInChildren<GunventoryClient>();
		}

		public override void insertPlayer(Player newPlayer, bool isMine) {
			base.insertPlayer(newPlayer, isMine);
			newPlayer.soldier = this;
			OnPlayerInserted.Invoke();
		}

		protected override void FixedUpdate() {
			base.FixedUpdate();
			if (player != null && player.isClient) readClientInput();
			if (rb == null || rb.isKinematic || isFrozen || !isAlive) return;
			float speed = walkSpeed * (controller.inputIsSprinting ? sprintCoef : 1f);
			Vector3 move = (tf.forward * controller.inputVertical + tf.right * controller.inputSideways) * speed;
			rb.linearVelocity = new Vector3(move.x, rb.linearVelocity.y, move.z);
		}

		void readClientInput() {
			bool blocked = GameplayInputGate.IsBlockedForCurrentGame || !isAlive;
			controller.inputVertical = blocked ? 0 : Input.GetAxis("Vertical");
			controller.inputSideways = blocked ? 0 : Input.GetAxis("Horizontal");
			controller.inputIsSprinting = !blocked && Input.GetKey(KeyCode.LeftShift);
			controller.inputIsJumping = !blocked && Input.GetKey(KeyCode.Space);
			controller.inputIsCrouching = !blocked && Input.GetKey(KeyCode.C);
			if (controller.inputVertical != 0 || controller.inputSideways != 0) player.timeOfLastActivity = Time.time;
		}
	}
}
