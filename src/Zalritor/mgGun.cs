using UnityEngine;
using Zalritor.Net;
using Zalritor.UI.Modal;

namespace Zalritor {
	/// <summary>
	/// An entity's weapon. The client fires with the mouse, a bot when its brain says so; each
	/// shot launches a projectile from the fire point toward aimPos, and the client's shots are
	/// shown on the other machines through showFireAim.
	/// </summary>
	public class mgGun : MonoBehaviour {
		[System.Serializable]
		public class WeaponLauncher {
			public GameObject projectilePrefab;
		}

		public PlayerEntity pentity;
		public Transform firePoint;
		public WeaponLauncher weaponLauncher = new WeaponLauncher();
		public GunController curGunController;
		public float aimDistance = 500;
		[System.NonSerialized] public Vector3 aimPos;
		[System.NonSerialized] public bool isFiring;
		[System.NonSerialized] public bool botCanHitTarget;
		[System.NonSerialized] public float timeOfLastShowFire = -100;
		float timeOfLastShot = -100;

		Transform muzzle => firePoint != null ? firePoint : transform;

		void Update() {
			Player player = pentity != null ? pentity.player : null;
			if (player == null || !pentity.isAlive) return;
			if (player.isClient && !player.isBot) {
				isFiring = !GameplayInputGate.IsBlockedForCurrentGame && Input.GetMouseButton(0);
				Camera cam = Camera.main;
				aimPos = cam != null ? cam.transform.position + cam.transform.forward * aimDistance : muzzle.position + muzzle.forward * aimDistance;
			}
			if (!isFiring || (!player.isClient && !player.isBot)) return;
			float shootDelay = pentity.baseShootDelay / (1 + pentity.gunRechargeUpgrade);
			if (Time.time - timeOfLastShot < shootDelay) return;
			timeOfLastShot = Time.time;
			Vector3 dir = (aimPos - muzzle.position).normalized;
			showFire(aimPos, dir);
			if (player.isClient && player.netPlayer != null) player.netPlayer.showFireAim(aimPos, dir);
		}

		GameObject projectilePrefab {
			get {
				if (curGunController != null && curGunController.projectile != null) return curGunController.projectile.gameObject;
				return weaponLauncher != null ? weaponLauncher.projectilePrefab : null;
			}
		}

		/// <summary>
		/// Launches one projectile toward aimPos (or along dir). A copy shown for another machine's
		/// shot flies the same way, but only the shooter's own machine deals its damage.
		/// </summary>
		public void showFire(Vector3 targetPos, Vector3? dir) {
			timeOfLastShowFire = Time.time;
			aimPos = targetPos;
			GameObject prefab = projectilePrefab;
			if (prefab == null || pentity == null) return;
			Vector3 direction = dir ?? (targetPos - muzzle.position).normalized;
			if (direction == Vector3.zero) direction = muzzle.forward;
			GameObject shot = Instantiate(prefab, muzzle.position, Quaternion.LookRotation(direction));
			mgProjectile projectile = shot.GetComponent<mgProjectile>();
			if (projectile != null) projectile.fire(pentity.player, null, true);
		}
	}
}
