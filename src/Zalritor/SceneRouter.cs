using Zalritor.MapContent;

namespace Zalritor
{
	/// <summary>
	/// The game's scene routes, over MapContentService: a scene named like a map in the settings
	/// goes with that map's delivery (built in or streamed); other scenes (Lobby, Garage) are
	/// built in.
	/// </summary>
	public static class SceneRouter
	{
		public static MapContentOperation Enter (string sceneName)
		{
			MapInfo map = FindMap (sceneName);
			return map != null ? MapContentService.Enter (map) : MapContentService.Enter (sceneName);
		}

		/// <summary>Downloads a streamed map's content without entering it; built-in maps complete at once.</summary>
		public static MapContentOperation Ensure (MapInfo map)
		{
			return MapContentService.Ensure (map);
		}

		/// <summary>Back to the lobby.</summary>
		public static MapContentOperation Leave ()
		{
			return MapContentService.Leave ();
		}

		public static MapContentOperation Reload (string sceneName)
		{
			MapInfo map = FindMap (sceneName);
			return MapContentService.Reload (sceneName, map != null ? ((IMapContentSource)map).Delivery : MapDelivery.BuiltIn);
		}

		public static MapContentOperation Banned ()
		{
			return MapContentService.Banned ();
		}

		/// <summary>The content id this client has for a map; null for built-in maps and unknown names.</summary>
		public static string LocalContentId (string mapName)
		{
			MapInfo map = FindMap (mapName);
			return map != null ? MapContentService.GetContentId (map) : null;
		}

		/// <summary>
		/// A room is listed when this client can load its map and the room advertises no content
		/// id other than this client's for that map.
		/// </summary>
		public static bool IsRoomContentListable (object roomContentId, string mapName)
		{
			MapInfo map = FindMap (mapName);
			if (map == null || !MapContentService.IsOffered (map))
				return false;
			return MapContentCompat.IsRoomListable (MapContentCompat.ReadContentId (roomContentId), MapContentService.GetContentId (map));
		}

		static MapInfo FindMap (string name)
		{
			if (string.IsNullOrEmpty (name) || GameData.s == null || GameData.s.settings == null || GameData.s.settings.maps == null)
				return null;
			foreach (MapInfo map in GameData.s.settings.maps) {
				if (map != null && map.name == name)
					return map;
			}
			return null;
		}
	}
}
