/*
 * Stores per-frame FPS from unscaled frame time in a ring buffer and averages the filled slots
 * into fpsAvg; a new sampleCount takes effect only through ResetHistory.
 */
using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// Average frames per second over the last sampleCount frames.
	/// </summary>
	public class Framerate : MonoBehaviour {
		public static Framerate s;
		public int sampleCount = 60;
		[System.NonSerialized] public float fpsAvg;
		float[] samples;
		int filled, next;

		void Awake() {
			s = this;
			ResetHistory();
		}

		public void ResetHistory() {
			samples = new float[Mathf.Max(1, sampleCount)];
			filled = 0;
			next = 0;
			fpsAvg = 0;
		}

		void Update() {
			float dt = Time.unscaledDeltaTime;
			// A zero step would store an infinite reading.
			if (dt <= 0) return;
			samples[next] = 1f / dt;
			next = (next + 1) % samples.Length;
			if (filled < samples.Length) filled++;
			float sum = 0;
			for (int i = 0; i < filled; i++) sum += samples[i];
			fpsAvg = sum / filled;
		}
	}
}
