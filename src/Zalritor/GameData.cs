/*
 * A scene-persistent singleton that holds game, lobby and choice settings. Sprite lookups by name
 * use dictionaries that are filled lazily from the configured lists, with a fallback name when a
 * lookup misses. Map names resolve to MapInfo by comparing their AlphaNum forms; unknown names
 * fall back to the first map.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Zalritor {
	public class GameData : MonoBehaviour, ISpriteHolder {
		public static GameData s;
		public GameSettings settings;
		public LobbySettings lobbySettings;
		public Choices choices;
		/// <summary>
		/// Reads prefer roomNameVar when it is assigned. Writes always go to choices and also to
		/// roomNameVar when present.
		/// </summary>
		public string chosenRoomName {
			get {
				if (roomNameVar != null) {
					return roomNameVar.Value;
				} else {
					return choices.chosenRoomName;
				}
			}
			set {
				choices.chosenRoomName = value;
				if (roomNameVar != null) {
					roomNameVar.Value = value;
				}
			}
		}
		[SerializeField]
		SOA.StringVar roomNameVar;
		Dictionary<string, Sprite> flagSpritesDict;

		[Header("Reticles")]
		public Sprite preferredReticle;
		public List<Sprite> reticleSprites;
		Dictionary<string, Sprite> reticleSpritesDict;
		void Awake() {
			// A later copy destroys itself, so the first instance to wake stays as s across scene
			// loads.
			if (s) {
				Destroy(gameObject);
				return;
			}

			s = this;
			DontDestroyOnLoad(gameObject);


			// Both sprite dictionaries exist only when lobbySettings is assigned, and the lookup
			// methods depend on them.
			if (lobbySettings) {
				flagSpritesDict = new Dictionary<string, Sprite>();
				reticleSpritesDict = new Dictionary<string, Sprite>();
				if (preferredReticle == null) {
					preferredReticle = lobbySettings.defaultReticle;
				}
				RefreshReticleSprites();
			}

		}

		public Sprite GetFlagSprite(string name) {
			// A miss rescans lobbySettings.flagSprites. The rescan only adds names not yet
			// present, so repeated unknown names rescan each time.
			if (!flagSpritesDict.ContainsKey(name)) {
				RefreshFlagSprites();
			}
			return GetSpriteFromDic(flagSpritesDict, name, "XX");
		}

		public Sprite GetSprite(string name) { return GetReticleSprite(name); }

		public Sprite GetReticleSprite(string name) {
			if (!reticleSpritesDict.ContainsKey(name)) {
				RefreshReticleSprites();
			}
			return GetSpriteFromDic(reticleSpritesDict, name, lobbySettings.defaultReticle.name);
		}
		void RefreshReticleSprites() {
			foreach (var sprite in reticleSprites) {
				if (sprite != null && !reticleSpritesDict.ContainsKey(sprite.name)) {
					reticleSpritesDict.Add(sprite.name, sprite);
				}
			}
		}
		void RefreshFlagSprites() {
			foreach (var sprite in lobbySettings.flagSprites) {
				if (sprite != null && !flagSpritesDict.ContainsKey(sprite.name)) {
					flagSpritesDict.Add(sprite.name, sprite);
				}
			}
		}

		/// <summary>
		/// Tries name first, then fallbackName, and logs an error and returns null if both are
		/// absent. Flags fall back to "XX"; reticles fall back to the default reticle's name.
		/// </summary>
		Sprite GetSpriteFromDic(Dictionary<string, Sprite> spriteDic, string name, string fallbackName) {
			Sprite sprite;
			spriteDic.TryGetValue(name, out sprite);
			if (sprite != null) {
				return sprite;
			}
			//try defaults
			spriteDic.TryGetValue(fallbackName, out sprite);
			if (sprite != null) {
				return sprite;
			}
			
			Debug.LogError("OOPS!  Fallback sprite named " + fallbackName + " is missing from: " + spriteDic);
			return null;
		}

		public MapInfo curMapInfo => s.getMapInfo(SceneManager.GetActiveScene().name);

		public MapInfo findMapInfo(string name) {
			foreach (var mapInfo in settings.maps) {
				// The first entry in settings.maps whose AlphaNum form equals that of name wins.
				if (mapInfo.name.AlphaNum() == name.AlphaNum()) {
					return mapInfo;
				}
			}
			return null;
		}

		bool showedMissingMapInfo;
		public MapInfo getMapInfo( string name ) {
			MapInfo m = findMapInfo( name );
			if ( m != null ) {
				return m;
			}

			// The missing-map message is logged at most once per GameData lifetime, only in the
			// editor and outside the garage.
			if ( !showedMissingMapInfo && !Game.s.isInGarage && Application.isEditor ) {
				Debug.Log( "There is no map info for: " + name );
				showedMissingMapInfo = true;
			}
			
			if (settings.maps == null || settings.maps.Length == 0) {
				Debug.LogError("GameData.getMapInfo: settings.maps is empty — no fallback map available for: " + name);
				return null;
			}
			return settings.maps[ 0 ]; //return first map by default if not found
		}

		public bool hasMap( string name ) {
			return findMapInfo( name ) != null;
		}
	}
}
