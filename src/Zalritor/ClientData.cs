using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// The player's land holdings for the map shop: which map sizes they own, kept per login in
	/// PlayerPrefs. Their bucks are the garage bucks less what they spent on land; their net worth
	/// is every buck they have earned.
	/// </summary>
	public class ClientData {
		static ClientData instance;
		public static ClientData s => instance ?? (instance = new ClientData());

		/// <summary>
		/// The chosen map, 1-based (map 1 uses the first map manager).
		/// </summary>
		public static int chosenMapID = 1;

		string keyPrefix => "ClientData." + phpLogin.formLogin + ".";

		int spentOnMaps {
			get { return PlayerPrefs.GetInt(keyPrefix + "spent", 0); }
			set { PlayerPrefs.SetInt(keyPrefix + "spent", value); }
		}

		public int Bucks {
			get { return phpLogin.curMotorBucks - spentOnMaps; }
			set {
				spentOnMaps += Bucks - value;
				PlayerPrefs.Save();
			}
		}

		public int netWorth => phpLogin.totalMotorBucks;

		public bool isOwned(int size) {
			return PlayerPrefs.GetInt(keyPrefix + "map." + size, 0) == 1;
		}

		public void ownMap(int size) {
			PlayerPrefs.SetInt(keyPrefix + "map." + size, 1);
			PlayerPrefs.Save();
		}

		public void chooseMap(int mapID) {
			chosenMapID = mapID;
		}
	}
}
