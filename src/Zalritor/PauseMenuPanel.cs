/*
 * Escape toggles the panel; opening sets Game.s.paused and calls setCursor(true), closing undoes
 * both, and ReturnToLobby closes it before GameManager leaves the room.
 */
using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor {
	/// <summary>
	/// The in-match pause menu, toggled with Escape; from it the player can return to the lobby.
	/// </summary>
	public class PauseMenuPanel : MonoBehaviour {
		/// <summary>
		/// Set in each Awake, so the latest panel wins.
		/// </summary>
		public static PauseMenuPanel s;
		public GameObject panel;

		void Awake() {
			s = this;
			if (panel != null) panel.SetActive(false);
		}

		void Update() {
			if (!Input.GetKeyDown(KeyCode.Escape)) return;
			// An open panel always closes on Escape; opening waits until GameplayInputGate allows
			// input.
			if (panel != null && panel.activeSelf) ClosePauseMenu();
			else if (!GameplayInputGate.IsBlockedForCurrentGame) OpenPauseMenu();
		}

		public void OpenPauseMenu() {
			if (panel != null) panel.SetActive(true);
			if (Game.s != null) {
				Game.s.paused = true;
				Game.s.setCursor(true);
			}
		}

		public void ClosePauseMenu() {
			if (panel != null) panel.SetActive(false);
			if (Game.s != null) {
				Game.s.paused = false;
				Game.s.setCursor(false);
			}
		}

		public void ReturnToLobby() {
			ClosePauseMenu();
			if (GameManager.s != null) GameManager.s.LeaveRoom(false);
		}
	}
}
