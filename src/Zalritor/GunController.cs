using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// One hand-held gun: the projectile it fires, and melee mode (held while a grenade is thrown),
	/// which keeps it from being used.
	/// </summary>
	public class GunController : MonoBehaviour {
		public mgProjectile projectile;
		bool meleeMode;

		public bool CanThrowGrenade() {
			return !meleeMode;
		}

		public void SetMeleeMode(bool isMelee) {
			meleeMode = isMelee;
		}
	}
}
