using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// The graphics options panel. Its toggles are SetPref components that store "true"/"false"
	/// under the option's name; once the player has changed one, the choices count as theirs.
	/// </summary>
	public class GraphicsPanel : MonoBehaviour {
		public static GraphicsPanel s;
		public const string UsedPrefKey = "graphicsPanelUsed";
		[System.NonSerialized] public bool clientHasUsedGraphicsPanel;

		void Awake() {
			s = this;
			clientHasUsedGraphicsPanel = PlayerPrefs.GetInt(UsedPrefKey, 0) == 1;
			foreach (SetPref pref in GetComponentsInChildren<SetPref>(true)) pref.OnPrefValueChange.AddListener(markUsed);
		}

		void markUsed() {
			clientHasUsedGraphicsPanel = true;
			PlayerPrefs.SetInt(UsedPrefKey, 1);
		}

		/// <summary>
		/// An option not set yet counts as on.
		/// </summary>
		public bool GetPref(string optionName) {
			return PlayerPrefs.GetString(optionName, "true") == "true";
		}
	}
}
