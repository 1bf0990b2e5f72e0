using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// A finish celebration (fireworks, sound) shown on finish and hidden on reset. In a race it
	/// also counts the client's laps: a lap is leaving the box beyond armDist and coming back
	/// within finishDist; after the race's laps the client's car has finished.
	/// </summary>
	public class FinishBox : MonoBehaviour {
		public GameObject[] celebration = new GameObject[0];
		public AudioClip finishSnd;
		public float finishDist = 20;
		public float armDist = 100;
		int lapsDone;
		bool armed;
		bool finished;

		void Awake() {
			reset();
		}

		public void finish() {
			foreach (GameObject obj in celebration) {
				if (obj != null) obj.SetActive(true);
			}
			if (finishSnd != null) Audio.Play(finishSnd, Game.s != null ? Game.s.sfxVol : 1f, 1f);
		}

		public void reset() {
			foreach (GameObject obj in celebration) {
				if (obj != null) obj.SetActive(false);
			}
		}

		void Update() {
			Game g = Game.s;
			if (finished || Game.playMode != PlayMode.Race || g == null || !g.hasClient || g.gameState != GameState.Racing) return;
			mgCar car = g.client.drivingCar;
			if (car == null) return;
			float dist = Vector3.Distance(car.tf.position, transform.position);
			if (dist > armDist) armed = true;
			if (!armed || dist > finishDist) return;
			armed = false;
			lapsDone++;
			int laps = GameManagerRace.s != null ? GameManagerRace.s.totalLaps : 1;
			if (lapsDone < laps) return;
			finished = true;
			NetCar netCar = car.GetComponent<NetCar>();
			if (netCar != null) netCar.rankWon();
		}
	}
}
