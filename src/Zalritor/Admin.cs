using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
	/// <summary>
	/// The developer console (the last lines logged through db.log) and the chat commands that
	/// start with "/": /console shows or hides it, /clear empties it. Anything else is ordinary chat.
	/// </summary>
	public class Admin : MonoBehaviour {
		public static Admin s;
		public GameObject consolePanel;
		public Text consoleTxt;
		public int maxLines = 40;
		readonly List<string> lines = new List<string>();

		void Awake() {
			s = this;
			if (consolePanel != null) consolePanel.SetActive(false);
		}

		/// <summary>
		/// True when the message was a command and has been carried out.
		/// </summary>
		public bool processChatCmd(string msg) {
			if (string.IsNullOrEmpty(msg) || msg[0] != '/') return false;
			switch (msg.Trim().ToLower()) {
				case "/console":
					toggleConsole();
					return true;
				case "/clear":
					clearConsole();
					return true;
				default:
					return false;
			}
		}

		public void toggleConsole() {
			if (consolePanel != null) consolePanel.SetActive(!consolePanel.activeSelf);
		}

		public void clearConsole() {
			lines.Clear();
			refresh();
		}

		public void addLine(string line) {
			lines.Add(line);
			if (lines.Count > maxLines) lines.RemoveAt(0);
			refresh();
		}

		void refresh() {
			if (consoleTxt != null) consoleTxt.text = string.Join("\n", lines);
		}
	}
}
