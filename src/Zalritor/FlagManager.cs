using UnityEngine;
using Zalritor.Core.Keys;
using Zalritor.Net;

namespace Zalritor {
	/// <summary>
	/// The two flags, and where they stand: a map may offer several flag spots per team. The host
	/// picks one (flagPosNum_red / flagPosNum_blue, 1-based, 0 for the authored spot) and every
	/// client in the room places the flags there.
	/// </summary>
	public class FlagManager : MonoBehaviour {
		public static FlagManager s;
		public Flag flagRed;
		public Flag flagBlue;
		public Transform[] redFlagSpots = new Transform[0];
		public Transform[] blueFlagSpots = new Transform[0];
		bool placedFromRoom;

		void Awake() {
			s = this;
		}

		void Update() {
			if (placedFromRoom || NetworkSession.Room == null) return;
			placedFromRoom = true;
			place(flagRed, redFlagSpots, NetworkSession.Room.CustomProperties["flagPosNum_red"]);
			place(flagBlue, blueFlagSpots, NetworkSession.Room.CustomProperties["flagPosNum_blue"]);
		}

		static void place(Flag flag, Transform[] spots, object posNum) {
			if (flag == null || spots == null || !(posNum is int spotNum) || spotNum < 1 || spotNum > spots.Length || spots[spotNum - 1] == null) return;
			flag.setBase(spots[spotNum - 1]);
		}

		/// <summary>
		/// A random spot for the team's flag: 1..spots, or 0 when the map has none.
		/// </summary>
		public int GetFlagPosNum(TeamName team) {
			Transform[] spots = team == TeamName.Red ? redFlagSpots : blueFlagSpots;
			return spots == null || spots.Length == 0 ? 0 : Random.Range(1, spots.Length + 1);
		}

		public Flag getFlagNamed(string teamName) {
			if (teamName == "red") return flagRed;
			if (teamName == "blue") return flagBlue;
			return null;
		}

		/// <summary>
		/// Both flags home; the master also clears their carriers in the room.
		/// </summary>
		public void resetFlags() {
			foreach (Flag flag in new[] { flagRed, flagBlue }) {
				if (flag == null) continue;
				flag.returnToBase();
				object owner = NetworkSession.Room != null ? NetworkSession.Room.CustomProperties[NetworkPropertyKeys.FlagOwner(flag.teamNameTxt)] : null;
				if (NetworkSession.IsMasterClient && owner is string ownerId && ownerId.Length > 0 && GameManager.s != null) {
					GameManager.s.updateRoomPropFlagOwner(flag.teamNameTxt, null);
				}
			}
		}
	}
}
