using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
	/// <summary>
	/// A soldier's guns: one active at a time. The client's changes are sent to the room; the
	/// last gun is the one grenades are thrown with.
	/// </summary>
	public class GunventoryClient : MonoBehaviour {
		[System.Serializable]
		public class GunContainer {
			public GunController[] guns = new GunController[0];
		}

		public GunContainer gunContainer = new GunContainer();
		public Text grenadeAmmoTxt;
		public bool switchWeaponOnGrenadeThrow;
		public int currentGunID;
		mgSoldier soldier;

		void Awake() {
			soldier = GetComponentInParent<mgSoldier>();
		}

		void Start() {
			selectGun(currentGunID);
		}

		/// <summary>
		/// Switches to the gun; the client's switch is also shown to the other players.
		/// </summary>
		public void changeGun(int gunID) {
			if (!selectGun(gunID)) return;
			Player player = soldier != null ? soldier.player : null;
			if (player != null && player.isClient && player.netPlayer != null) player.netPlayer.changeGun(gunID);
		}

		bool selectGun(int gunID) {
			GunController[] guns = gunContainer.guns;
			if (guns == null || gunID < 0 || gunID >= guns.Length) return false;
			currentGunID = gunID;
			for (int i = 0; i < guns.Length; i++) {
				if (guns[i] != null) guns[i].gameObject.SetActive(i == gunID);
			}
			if (soldier != null && soldier.gun != null) soldier.gun.curGunController = guns[gunID];
			return true;
		}

		/// <summary>
		/// Goes back to the given gun once the grenade throw in progress has finished.
		/// </summary>
		public void startRevertGun(int gunID) {
			StartCoroutine(revertGun(gunID));
		}

		IEnumerator revertGun(int gunID) {
			GrenadeThrower thrower = soldier != null ? soldier.grenadeThrower : null;
			yield return new WaitForSeconds(1f);
			while (thrower != null && (thrower.preparingToThrow || thrower.isGrenadeReloading)) yield return null;
			changeGun(gunID);
		}
	}
}
