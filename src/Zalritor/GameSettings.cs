/*
 * Holds the game's tunable configuration as one asset. The other code shown reads it through
 * GameData.s.settings rather than through a direct reference. Most members are plain inspector
 * fields. alwaysShowNicknamesForMap and getWarpedScale are the only members with logic. Both read
 * GameData.s at call time, so they work only after a GameData has run Awake.
 */
using UnityEngine;
using Zalritor;
using UnityEngine.Serialization;

namespace Zalritor {
	/// <summary>
	/// Makes the type creatable from the Assets &gt; Create menu. New assets get the default file
	/// name "GameSettings".
	/// </summary>
	[CreateAssetMenu(fileName = "GameSettings", menuName = "GameSettings", order = 1)]
	public class GameSettings : ScriptableObject {
		public string title;
		public string prevGameTitle;
		public string phpRoot = "g";
		public string phpFolder = "php";
		public string prevGamePhpFolder = "php";
		public string uiSlug = "tank-off";
		public bool webReactUi = true;
		public bool allowMoreGamesPanel = true;

		/** Only allowed hosting website domain.
		 */
		public string sponsor = "quadaria.com";
		
		public string host = "https://quadaria.com";
		
		public string[] allowedDomains = {"quadaria.com"};
		
		public string editorDelistRoomOnJoin = "";
		public bool hasGarage = true;
		[Space(10)]
		public Publisher targetPublisher;
		
		[Space(20)]
		public string displayTitle;
		[Header("Multiplayer")]
		[FormerlySerializedAs("photonVersion")]
		public string networkVersion = "Game-" + 100;
		public string displayVersion = "100";
		public string pcVersion = "100";
		public string networkConfigKeyHex = "";
		public string networkConfigIvHex = "";
		public int maxPlayersPerRoom = 10;
		public float worldScaleCoef = 1f;
		public float distBetweenBasesFlagWinBonusCoef = 0.0005f;
		[Header("Editor")]
		public int forceBucksLevel;
		public double totalTimePerRound = 480;
		public double editorTimePerRound = 480;
		[Header("Maps")]
		public MapInfo[] maps;
		[Header("PlayerEntities")]
		public Color colorTeamRed = new Color( 1,.3f,.3f, 1 );
		public Color colorTeamBlue = new Color( .3f,.3f,1, 1 );
		[Header("PlayerEntities")]
		public GameObject dmgTxtPrefab;
		[Space(10)]
		public float jetHeightLimit;
		[Space(10)]
		public float carMinRespawnDist = 100;
		public float soldierMinRespawnDist = 20;
		public float soldierRespawnArea = 500;
		public float maxSpeedometerSpeed;
		public GameObject[] carPrefabs;
		public float teleportPosThreshold = 500;
		[Header("Vehicles")]
		public int demoUnlockVehicleLevelLimit = 25;
		/// <summary>
		/// The default is a one-element array holding 0. The same goes for reqRankCars, and
		/// carLevelOrder defaults to {1}.
		/// </summary>
		public int[] reqLevelCars = new int[1];
		public int[] reqRankCars = new int[1];
		public int[] carLevelOrder = new int[] {1};
		[Header("Gameplay")]
		public bool invertBackwardsSteering;
		public bool showArrowOnlyFirstLevel;
		public bool arrowPointerEnabled = true;
		[Space(10)]
		public bool selfDestroyEnabled;
		public float selfDestroyInterval = 10;
		public float selfDestroyDur = 7;


		[Header("Leveling")]
		public float earnXPcoef = 1;
		public float calcLevelDivider = 50;
		public int startCash = 100;
		public int costForUpgradeCoef = 10;
		public int bucksPerLevel = 5;
		[Header("Upgrades")]
		public int maxUpgradeLevelPerStat = 8;
		public float speedUpgradeInfluence = 0.02f;
		public float rechargeGunUpgradeInfluence = 0.15f;
		public float damageUpgradeInfluence = 0.1f;
		public float armorUpgradeInfluence = 0.025f;
		public float armorRechargeUpgradeInfluence = 0.25f;
		public float turboInfluence = 1;
		public float turboRechargeInfluence = 0.2f;

		[Header( "Guns" )]
		public GunController[] soldierGuns;
		public LayerMask bulletLayerMask;
		public LayerMask lineOfSightMask;
		/// <summary>
		/// The range limits only the inspector slider.
		/// </summary>
		[Range( 0, 1 )]
		public float multiplyBulletDmgByFPSCoef = 0.25f;
		public bool multiplyBulletDmgByFPS;
		public float audioMaxDist = 25;

		public GameObject playerInfoTagPrefab;
		public bool hideBotNames;
		public bool alwaysShowNicknames;
		[Header("Nametags")]
		public bool useCanvasHealthPanels = true;
		/// <summary>
		/// Returns true when either the global flag or the active map's override is set. The map
		/// comes from GameData.curMapInfo, so an unlisted scene uses the override of maps[0].
		/// </summary>
		public bool alwaysShowNicknamesForMap {
			// Needs GameData.s and a resolvable map info for the active scene.
			get { return alwaysShowNicknames || GameData.s.curMapInfo.overrideForceAlwaysShowNicknames; }
		}
		public int nicknameMaxChars = 16;
		public bool alwaysShowBotNames = true;
		[Header("CTF")]
		public float flagWinBonusCoef = 250;
		[Header("Damage")]
		public float minDmgIntervalAllowedFromSamePlayer = 0.001f;
		public float dmgDistPow = 5;
		public float dmgInfoTxtScale = 1;
		public float dmgDisplayCoef = 15;
		public float clientSelfDmgBlastScale = 0.3f;
		public float globalCollisionDmgCoef = 0.5f;
		public float velDifColDmg = 0.5f;
		[Header("Jet Distance Scale Warping")]
		public float scaleWithDistCoef = 1;
		public float scaleWithDistMax = 1;
		/// <summary>
		/// Reads the active GameData's settings, not this asset's fields. Example: dist 1000, coefs
		/// 1 gives 1 + 0.1 = 1.1, clamped to [1, scaleWithDistMax * max]. With the default max of
		/// 1, the result is always 1.
		/// </summary>
		public float getWarpedScale( float distToCam, float overrideScaleWithDistCoef=1, float overrideScaleWithDistCoefMax=1 ) {
			// The distance is scaled down by 0.0001 before the coefficients apply. At distance 0
			// the result is the lower clamp bound of 1. With coefficient 2 and override 1, a
			// distance of 5000 adds 1.
			var add = distToCam * 0.0001f * GameData.s.settings.scaleWithDistCoef * overrideScaleWithDistCoef;
			return Mathf.Clamp( 1 + add, 1, GameData.s.settings.scaleWithDistMax * overrideScaleWithDistCoefMax );
		}
		[Range( 0, 1 )]
		public float warpPosToCam;
		public int xpEarnedForGoal = 250;
		[Header("Timing")]
		public int waitBetweenRounds = 10;
		public float respawnDelay = 4;
		public float spawnProtectionSecs = 5;
		public float totalTimeRaceCountdown = 30;
		[Header("Soccar")]
		public bool isSoccarGame;
		[Header("Audio")]
		public AudioClip startBattleSnd;

		[Header("UniCraft")]
		public string uniShapeLayer = "UniShape";

	}

}
