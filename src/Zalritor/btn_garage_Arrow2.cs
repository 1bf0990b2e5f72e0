using UnityEngine;
using Zalritor.QA;

namespace Zalritor {
	/// <summary>
	/// A garage arrow: clicking it shows the next or previous car. The shown car, its 1-based
	/// number and whether it is still locked (by rank or level) are shared by both arrows.
	/// </summary>
	public class btn_garage_Arrow2 : MonoBehaviour {
		public static GameObject garageCar;
		public static int curChosenNum;
		public static bool curChoiceLocked;
		public static bool curChoiceLockedRank;
		static Transform carSpot;

		/// <summary>
		/// +1 for the right arrow, -1 for the left.
		/// </summary>
		public int direction = 1;
		public Transform garageCarSpot;

		void Start() {
			if (garageCarSpot != null) carSpot = garageCarSpot;
			if (garageCar == null) ShowCar(Mathf.Max(1, Game.chosenCarNum));
		}

		void OnMouseDown() {
			CycleCar(direction, this);
		}

		/// <summary>
		/// Moves the choice by dir cars, wrapping around the car list.
		/// </summary>
		public static void CycleCar(int dir, btn_garage_Arrow2 pressedArrow = null) {
			int count = carCount;
			if (count == 0) return;
			int next = ((Mathf.Max(1, curChosenNum) - 1 + dir) % count + count) % count + 1;
			ShowCar(next);
		}

		static int carCount => GameData.s != null && GameData.s.settings.carPrefabs != null ? GameData.s.settings.carPrefabs.Length : 0;

		/// <summary>
		/// Shows the given car, records it as the chosen car and works out whether it is locked.
		/// </summary>
		public static void ShowCar(int carNum) {
			int count = carCount;
			if (count == 0) return;
			curChosenNum = Mathf.Clamp(carNum, 1, count);
			Game.chosenCarNum = curChosenNum;
			GameSettings settings = GameData.s.settings;
			int index = curChosenNum - 1;
			var rows = GarageTankRows.Build(count, settings.reqLevelCars, settings.reqRankCars, settings.demoUnlockVehicleLevelLimit,
				Game.curRank, Game.curPlayerLevel, Game.login, index, false);
			curChoiceLocked = rows[index].Locked;
			curChoiceLockedRank = Game.curRank < GarageTankRows.GetOrDefault(settings.reqRankCars, index);

			Vector3 pos = carSpot != null ? carSpot.position : garageCar != null ? garageCar.transform.position : Vector3.zero;
			Quaternion rot = carSpot != null ? carSpot.rotation : garageCar != null ? garageCar.transform.rotation : Quaternion.identity;
			if (garageCar != null) Destroy(garageCar);
			garageCar = Instantiate(settings.carPrefabs[index], pos, rot);
			GarageWorldPresentation.SnapToGround(garageCar);
		}
	}
}
