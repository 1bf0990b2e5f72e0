using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A team's flag: at its base, carried by an entity, or lying where its carrier dropped it.
	/// The client picks up an enemy flag by coming within grabDist of it.
	/// </summary>
	public class Flag : MonoBehaviour {
		/// <summary>
		/// The team the flag belongs to: "red" or "blue".
		/// </summary>
		public string teamNameTxt = "red";
		public float grabDist = 8;
		public Vector3 carryOffset = new Vector3(0, 3, 0);
		[System.NonSerialized] public PlayerEntity ownerPentity;
		[System.NonSerialized] public bool attachedToBase = true;
		Vector3 basePos;
		Quaternion baseRot;

		public bool isAttachedToPentity => ownerPentity != null;

		void Awake() {
			basePos = transform.position;
			baseRot = transform.rotation;
		}

		void Update() {
			Game g = Game.s;
			if (isAttachedToPentity || g == null || !g.hasClient) return;
			PlayerEntity clientEntity = g.client.curEntity;
			if (clientEntity == null || g.client.teamName == teamNameTxt) return;
			if (Vector3.Distance(clientEntity.tf.position, transform.position) <= grabDist) clientEntity.grabFlag(this);
		}

		/// <summary>
		/// Moves the flag's base spot (and the flag, while it is there).
		/// </summary>
		public void setBase(Transform spot) {
			basePos = spot.position;
			baseRot = spot.rotation;
			if (attachedToBase) returnToBase();
		}

		public void attachTo(PlayerEntity pentity, string reason) {
			if (pentity == null) return;
			if (ownerPentity != null && ownerPentity != pentity) ownerPentity.flagAttached = null;
			ownerPentity = pentity;
			pentity.flagAttached = this;
			attachedToBase = false;
			transform.SetParent(pentity.tf, false);
			transform.localPosition = carryOffset;
			db.log(teamNameTxt + " flag attached: " + reason);
		}

		/// <summary>
		/// Falls where its carrier is.
		/// </summary>
		public void drop(string reason) {
			Vector3 at = ownerPentity != null ? ownerPentity.tf.position : transform.position;
			if (ownerPentity != null) ownerPentity.flagAttached = null;
			ownerPentity = null;
			attachedToBase = false;
			transform.SetParent(null, true);
			transform.position = at;
			db.log(teamNameTxt + " flag dropped: " + reason);
		}

		public void returnToBase() {
			if (ownerPentity != null) ownerPentity.flagAttached = null;
			ownerPentity = null;
			transform.SetParent(null, true);
			transform.position = basePos;
			transform.rotation = baseRot;
			attachedToBase = true;
		}
	}
}
