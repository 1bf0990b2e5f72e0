using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A customisable avatar: each slot shows one of its child parts. The configuration is the
	/// chosen part index per slot, comma separated ("2,0,1"); the player's own is kept in
	/// PlayerPrefs under prefName.
	/// </summary>
	public class MTAvatar : MonoBehaviour {
		public const int SlotCount = 4;
		public const int PartsPerSlot = 4;
		public static string prefName = "MTAvatar";
		public Transform[] slots = new Transform[0];
		string _avatarConfig = "";

		public string avatarConfig {
			get { return _avatarConfig; }
			set {
				_avatarConfig = value ?? "";
				apply();
			}
		}

		public static string getRndAvatarConfig() {
			var parts = new string[SlotCount];
			for (int i = 0; i < SlotCount; i++) parts[i] = Random.Range(0, PartsPerSlot).ToString();
			return string.Join(",", parts);
		}

		/// <summary>
		/// The player's saved look; a first-time player gets a random one, which is saved.
		/// </summary>
		public string getLocalAvatarConfig() {
			string config = PlayerPrefs.GetString(prefName, "");
			if (config.Length == 0) {
				config = getRndAvatarConfig();
				PlayerPrefs.SetString(prefName, config);
			}
			return config;
		}

		void apply() {
			string[] parts = _avatarConfig.Split(',');
			for (int slot = 0; slot < slots.Length; slot++) {
				Transform slotTF = slots[slot];
				if (slotTF == null || slotTF.childCount == 0) continue;
				int chosen = 0;
				if (slot < parts.Length) int.TryParse(parts[slot], out chosen);
				chosen = Mathf.Clamp(chosen, 0, slotTF.childCount - 1);
				for (int i = 0; i < slotTF.childCount; i++) slotTF.GetChild(i).gameObject.SetActive(i == chosen);
			}
		}
	}
}
