/*
 * An asset holding the default reticle and flag sprites that GameData looks up by name, plus the
 * hover cursor and default button sound.
 */
using UnityEngine;
using Zalritor;

namespace Zalritor {
	[CreateAssetMenu(fileName = "LobbySettings", menuName = "LobbySettings", order = 2)]
	public class LobbySettings : ScriptableObject {
		[Header("Reticle")]
		public Sprite defaultReticle;
		[Space(20)]
		public Sprite[] flagSprites;
		[Header("Cursor & UI Audio")]
		public Texture2D cursorHover;
		public AudioClip sndPressBtnDefault;
	}
}
