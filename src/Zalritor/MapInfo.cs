using UnityEngine;
using Zalritor.MapContent;

namespace Zalritor {
	/// <summary>
	/// The asset menu entry creates instances; each map has one asset carrying the settings below.
	/// </summary>
	[CreateAssetMenu(fileName = "Map", menuName = "Map")]
	public class MapInfo : ScriptableObject, IMapContentSource {
		public string name;
		public int netVersion = 1;
		public MapDelivery delivery;
		public bool streamOnWeb = false;
		public bool webGLEnabled = true;	// per-map toggle for 3D maps (some maps look bad on WebGL at the same scale)
		public bool newRoundSpawnNearBase = true;
		
		[Space(20)]
		public float flagXPRewardCoef = 1f;

		[Space(10)]
		
		public float globalThrottleCoef = 1;    // ++boost in faster maps, --boost in slower maps
		public float globalGroundTurboCoef = 1;
		public float globalAirTurboCoef = 1;
		public float globalTankAirTurboFrict = 1;
		public float globalJumpForce = 1;
		
		[Header("Vehicles")]
		public bool skidmarksEnabled = true;
		
		public float respawnInBaseMinDist = 0;			// player has to be at least this distance from base stations to respawn in base
		public bool overrideForceAlwaysShowNicknames = false;
		public bool allowCamDistOptimization = false;   // If player is really close to camera, don't draw nickname, checkmark, etc
		public float overrideCamFOV = 0;

		/// <summary>
		/// Web players get Streamed delivery only when streamOnWeb is set. Every other case uses the
		/// configured delivery.
		/// </summary>
		public MapDelivery DeliveryFor(bool webPlayer) {
			return webPlayer && streamOnWeb ? MapDelivery.Streamed : delivery;
		}

		public MapDelivery EffectiveDelivery => DeliveryFor(false);
		string IMapContentSource.ContentName => name;
		/// <summary>
		/// The content source always reports the non-web delivery, so streamOnWeb never changes
		/// what it returns.
		/// </summary>
		MapDelivery IMapContentSource.Delivery => EffectiveDelivery;

		/// <summary>
		/// roomHasMinLevelReq is not read, so the result is always netVersion.
		/// </summary>
		public int GetNetVersion(bool roomHasMinLevelReq) {
			return netVersion;
		}
	}
}
