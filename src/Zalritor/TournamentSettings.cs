using System.Collections.Generic;
using UnityEngine;


namespace Zalritor {
	[CreateAssetMenu(fileName = "TournamentSettings", menuName = "TournamentSettings")]
	public class TournamentSettings : ScriptableObject {
		[System.Serializable]
		public class Rank {
			public string name;
			public float MMR;
		}
		public List<Rank> ranks;

		public int maxMMR = 2000;
		public int subdivides = 3;
		public string[] rankBadges = new string[]{"Bronze", "Silver", "Gold", "Platinum", "Diamond", "Champion", "Grand Champion", "Tank Legend" };
		/// <summary>
		/// Rebuilt on every inspector edit, so hand edits to ranks are lost. 8 badges with
		/// subdivides 3 give 22 steps, and 2000 / 22 = 90 (int division). Each badge adds "Name
		/// 1..subdivides" 90 apart. The last badge adds only "Tank Legend 1", at 1890.
		/// </summary>
		void OnValidate() {
			ranks = new List<Rank>();
			var divderCount = 1 + (rankBadges.Length - 1) * subdivides;
			var mmrPerDivdier = maxMMR / divderCount;
			var curMMR = 0f;
			for (var i = 0; i < rankBadges.Length; i++) {
				var rankBadge = rankBadges[i];
				for (var ii = 1; ii <= subdivides; ii++) {
					var name = string.Format("{0} {1}", rankBadge, ii);
					ranks.Add(new Rank { name = name, MMR = curMMR });
					if (i == rankBadges.Length - 1) break;
					curMMR += mmrPerDivdier;
				}
				
			}
		}
	}
}
