using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// One car's race result row, kept as its own object so the results survive the car.
	/// </summary>
	public class CarInfo : MonoBehaviour {
		public int actorID;
		public string nickname = "";
		public bool isBot;
		public bool isClient;
		public int killsWon;
		/// <summary>
		/// 999 until the car finishes, so unfinished cars sort last.
		/// </summary>
		public int rankWon = 999;
		public double rankWonElapsedTime;
		public int xpEarned;
		public int curXP;
		public int curLevel;
	}
}
