using System;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
	/// <summary>
	/// The in-match HUD canvas: the team chooser, the clock, the centre and bottom messages, the XP
	/// popup and the car dashboard.
	/// </summary>
	public class CanvasGame : MonoBehaviour {
		public static CanvasGame s;
		public GameObject chooseTeamPanel;
		public GameObject carDash;
		public Text tInfoCenter;
		public Text tInform;
		public Text tInformBottom;
		public Text txtClock;
		public Text tXPmsg;
		Action<string> onTeamChosen;

		void Awake() {
			s = this;
			if (chooseTeamPanel != null) chooseTeamPanel.SetActive(false);
		}

		/// <summary>
		/// Shows the team chooser; the chosen team ("red" or "blue") goes to onChosen once.
		/// </summary>
		public void showChooseTeam(Action<string> onChosen) {
			onTeamChosen = onChosen;
			if (chooseTeamPanel != null) chooseTeamPanel.SetActive(true);
			if (Game.s != null) Game.s.setCursor(true);
		}

		public void chooseTeam(string teamName) {
			Action<string> chosen = onTeamChosen;
			onTeamChosen = null;
			if (chooseTeamPanel != null) chooseTeamPanel.SetActive(false);
			chosen?.Invoke(teamName);
		}

		/// <summary>
		/// Readies the HUD for a freshly spawned client.
		/// </summary>
		public void init() {
			if (chooseTeamPanel != null) chooseTeamPanel.SetActive(false);
			if (carDash != null) carDash.SetActive(false);
			if (tXPmsg != null) {
				tXPmsg.text = "";
				tXPmsg.enabled = false;
			}
			if (Game.s != null) Game.s.setCursor(false);
		}
	}
}
