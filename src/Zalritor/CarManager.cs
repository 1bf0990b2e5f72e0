using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Seats players in the scene's drivable cars (by the car's netID and the player's network
	/// id). A car takes one driver; the master's answer is what the other machines then apply.
	/// </summary>
	public class CarManager : MonoBehaviour {
		public static CarManager s;

		void Awake() {
			s = this;
		}

		mgCar findCar(int netID) {
			foreach (mgCar car in FindObjectsOfType<mgCar>()) {
				if (car.netID == netID) return car;
			}
			return null;
		}

		/// <summary>
		/// False when the car or player is unknown, or someone else already drives the car.
		/// </summary>
		public bool insertPlayer(int netID, int playerNetworkId) {
			mgCar car = findCar(netID);
			Player player = Game.s != null ? Game.s.getPlayerWithNetworkId(playerNetworkId) : null;
			if (car == null || player == null) return false;
			if (car.player != null && car.player != player) return false;
			if (player.drivingCar != null && player.drivingCar != car) player.drivingCar.ejectPlayer();
			car.insertPlayer(player, player.isClient);
			return true;
		}

		/// <summary>
		/// False unless this player is the car's driver.
		/// </summary>
		public bool exitPlayer(int netID, int playerNetworkId, bool carIsExploding) {
			mgCar car = findCar(netID);
			if (car == null || car.player == null || car.player.networkId != playerNetworkId) return false;
			car.ejectPlayer();
			if (carIsExploding) car.updateHealth(0f, PlayerEntity.InjuryCause.CarExplosion);
			return true;
		}
	}
}
