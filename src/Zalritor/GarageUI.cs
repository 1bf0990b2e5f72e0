using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// The garage screen's own UI, hidden as the chosen map starts loading.
	/// </summary>
	public class GarageUI : MonoBehaviour {
		public static GarageUI s;
		public GameObject upgradesPanel;

		void Awake() {
			s = this;
		}
	}
}
