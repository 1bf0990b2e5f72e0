using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// The main camera following this vehicle from behind and above.
	/// </summary>
	public class CarCam : MonoBehaviour {
		public float distance = 12;
		public float height = 5;
		public float followRate = 5;
		[System.NonSerialized] public bool inited;
		Transform camTF;
		bool following;

		public void init() {
			Camera cam = Camera.main;
			camTF = cam != null ? cam.transform : null;
			inited = camTF != null;
		}

		public void startCam() {
			if (!inited) init();
			following = inited;
			moveCamToCar();
		}

		/// <summary>
		/// Places the camera at its follow point at once.
		/// </summary>
		public void moveCamToCar() {
			if (!inited) init();
			if (camTF == null) return;
			camTF.position = followPoint;
			camTF.LookAt(transform.position);
		}

		Vector3 followPoint => transform.position - transform.forward * distance + Vector3.up * height;

		void LateUpdate() {
			if (!following || camTF == null) return;
			camTF.position = Vector3.Lerp(camTF.position, followPoint, Mathf.Clamp01(followRate * Time.deltaTime));
			camTF.LookAt(transform.position);
		}
	}
}
