using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor {
	/// <summary>
	/// Gameplay keys that are read through one place, so menus and chat can block them.
	/// </summary>
	public class InputManager : MonoBehaviour {
		public static InputManager s;
		public KeyCode turboKey = KeyCode.LeftShift;

		void Awake() {
			s = this;
		}

		public bool GetTurbo() {
			return !GameplayInputGate.IsBlockedForCurrentGame && Input.GetKey(turboKey);
		}
	}
}
