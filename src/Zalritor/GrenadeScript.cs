using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A thrown grenade: it flies from the thrower's arm under gravity and bursts after its fuse,
	/// through the projectile on the same object.
	/// </summary>
	public class GrenadeScript : MonoBehaviour {
		public float fuseTime = 2.5f;
		Vector3 velocity;
		mgProjectile charge;

		public void launch(mgGun gun, float throwStrength) {
			Player thrower = gun != null && gun.pentity != null ? gun.pentity.player : null;
			velocity = transform.forward * throwStrength;
			if (gun != null && gun.pentity != null && gun.pentity.rb != null) velocity += gun.pentity.rb.linearVelocity;
			charge = GetComponent<mgProjectile>();
			if (charge != null) charge.fire(thrower, null, false);
			Invoke("burst", fuseTime);
		}

		void FixedUpdate() {
			velocity += Physics.gravity * Time.fixedDeltaTime;
			transform.position += velocity * Time.fixedDeltaTime;
		}

		void burst() {
			if (charge != null) charge.explode();
			else Destroy(gameObject);
		}
	}
}
