/*
 * Each call plays the clip once on a temporary object at the main camera, destroyed after length
 * divided by pitch plus 0.1 s: 2 s at pitch 2 gives 1.1 s.
 */
using UnityEngine;

namespace Zalritor {
	/// <summary>
	/// One-shot sounds not tied to an object.
	/// </summary>
	public static class Audio {
		public static void Play(AudioClip clip, float volume, float pitch) {
			if (clip == null) return;
			GameObject obj = new GameObject("Audio " + clip.name);
			if (Camera.main != null) obj.transform.position = Camera.main.transform.position;
			AudioSource source = obj.AddComponent<AudioSource>();
			source.clip = clip;
			source.volume = volume;
			source.pitch = pitch;
			source.Play();
			Object.Destroy(obj, clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)) + 0.1f);
		}
	}
}
