/*
 * Loads the game's settings, lobby settings, art names and map list from JSON files in one
 * directory, points server URLs at a given base, and builds every prefab in code. Register is the
 * single entry point and fixes the order: Settings must exist before the maps and sounds are
 * attached to it, the named resources are created and registered before the endpoint is rewritten,
 * and prefabs come last. Within BuildPrefabs, Explosion is built before anything that takes it,
 * and Projectile before the soldier and the cars, which hand it to their guns. Results are held in
 * static properties with private setters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SOA;
using UnityEngine;
using UnityEngine.StandIn;
using CefEngine = VoltstroStudios.UnityWebBrowser.Core.Engines.Engine;
using Zalritor.MapContent;
using Zalritor.Net;
using Zalritor.Net.Colyseus;

namespace Zalritor.Start
{
    /// <summary>
    /// The game's assets: the settings and map list read from the JSON shipped beside the start,
    /// the Resources the code loads by path, and the prefabs (network player, cars, projectile).
    /// </summary>
    public static class GameAssets
    {
        /// <summary>The network player prefab, spawned by name through NetworkSession.Instantiate.</summary>
        public const string NetPlayerName = "NetPlayer";

        /// <summary>
        /// Set only by Register; null until it has run.
        /// </summary>
        public static GameSettings Settings { get; private set; }
        public static LobbySettings Lobby { get; private set; }
        public static MapInfo[] Maps { get; private set; }
        /// <summary>Per map, in the order of Maps: "ctf", "soccar" or "race".</summary>
        public static string[] MapKinds { get; private set; }
        public static Sprite[] Reticles { get; private set; }
        public static GameObject NetPlayer { get; private set; }
        public static GameObject Projectile { get; private set; }
        public static GameObject PlayerTag { get; private set; }
        public static GameObject Explosion { get; private set; }
        public static GameObject Debri { get; private set; }
        public static GameObject ResultRow { get; private set; }
        public static GameObject RaceStart { get; private set; }
        public static GameObject RaceFinish { get; private set; }
        /// <summary>A mine: a fake bot entity that explodes once.</summary>
        public static GameObject Mine { get; private set; }
        /// <summary>A player on foot with its guns and grenade thrower.</summary>
        public static GameObject Soldier { get; private set; }

        /// <summary>
        /// Names from art.json: flags and reticles become sprites, and each car name becomes one
        /// car prefab, in the listed order.
        /// </summary>
        [Serializable]
        class Art
        {
            public string[] flags = new string[0];
            public string[] reticles = new string[0];
            public string[] cars = new string[0];
        }

        /// <summary>
        /// Only the kind is read from a map entry; the rest of the entry goes onto a MapInfo.
        /// </summary>
        [Serializable]
        class MapKind
        {
            public string kind = "ctf";
        }

        /// <summary>
        /// Each key is the path the asset is registered under, and the part after the last slash
        /// becomes the asset name. An optional JSON at Resources/&lt;key&gt;.json in the assets
        /// directory overwrites the asset's fields. For example, Net/SendRate is named SendRate and
        /// read from Resources/Net/SendRate.json.
        /// </summary>
        static readonly Dictionary<string, Type> resources = new Dictionary<string, Type>
        {
            { "Net/ZalritorRtEndpoint", typeof(StringVar) },
            { "Net/ZalritorRtRoomName", typeof(StringVar) },
            { "Net/UseNakamaSocial", typeof(BoolVar) },
            { "Net/SendRate", typeof(IntVar) },
            { "Cef Engine Configuration", typeof(CefEngine) },
        };

        /// <summary>
        /// Loads the assets from <paramref name="assetsDir"/> and registers them. The stand-in
        /// servers' base URL (e.g. http://127.0.0.1:2567) replaces the host and port of the
        /// settings' PHP host and of the shipped room-server endpoint.
        /// </summary>
        public static void Register(string assetsDir, string serverBaseUrl)
        {
            Settings = Load<GameSettings>(Path.Combine(assetsDir, "GameSettings.json"));
            // Only scheme, host and port change; the host's path and query are kept.
            Settings.host = Rebase(Settings.host, serverBaseUrl);
            Lobby = Load<LobbySettings>(Path.Combine(assetsDir, "LobbySettings.json"));
            // A plain serializable class rather than a ScriptableObject, so FromJson is used
            // instead of Load.
            var art = JsonUtility.FromJson<Art>(File.ReadAllText(Path.Combine(assetsDir, "art.json")));
            Lobby.flagSprites = Kit.Sprites(art.flags);
            Reticles = Kit.Sprites(art.reticles);
            // With no reticles listed, the default falls back to the sprite named reticle.
            Lobby.defaultReticle = Reticles.Length > 0 ? Reticles[0] : Kit.Sprite("reticle");
            Lobby.cursorHover = Kit.Texture("cursorHover");
            Lobby.sndPressBtnDefault = Kit.Clip("sndPressBtnDefault");
            Settings.startBattleSnd = Kit.Clip("startBattleSnd");
            // Must follow the Settings load, since LoadMaps writes Settings.maps.
            LoadMaps(Path.Combine(assetsDir, "maps.json"));

            foreach (var r in resources)
            {
                var asset = (ScriptableObject)ScriptableObject.CreateInstance(r.Value);
                asset.name = Path.GetFileName(r.Key);
                var file = Path.Combine(assetsDir, "Resources", r.Key + ".json");
                // A missing override file leaves the fresh instance's defaults; the asset is
                // registered either way.
                if (File.Exists(file)) JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
                Engine.RegisterResource(r.Key, asset);
            }
            var endpoint = Resources.Load<StringVar>(ColyseusBootstrap.EndpointAsset);
            // The room-server endpoint gets the same rebasing as Settings.host, written back into
            // the asset's Value.
            endpoint.Value = Rebase(endpoint.Value, serverBaseUrl);
            // Two empty, named meshes are registered under SharedBaseMeshes.ResourceKey.
            var meshes = ScriptableObject.CreateInstance<SharedBaseMeshes>();
            meshes.renderMesh = new Mesh { name = "SharedBaseRender" };
            meshes.collisionMesh = new Mesh { name = "SharedBaseCollision" };
            Engine.RegisterResource(SharedBaseMeshes.ResourceKey, meshes);

            // Runs last, because the prefab builders write into Settings (soldierGuns, carPrefabs
            // and others) and use the car names read above.
            BuildPrefabs(art.cars);
        }

        static T Load<T>(string file) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            // The asset is named after its file, e.g. GameSettings for GameSettings.json.
            asset.name = Path.GetFileNameWithoutExtension(file);
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
            return asset;
        }

        /// <summary>maps.json: {"maps":[{MapInfo fields…, "kind":…}]}.</summary>
        static void LoadMaps(string file)
        {
            // Parallel lists: MapKinds[i] is the kind of Maps[i].
            var maps = new List<MapInfo>();
            var kinds = new List<string>();
            using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
                foreach (var entry in doc.RootElement.GetProperty("maps").EnumerateArray())
                {
                    // Each entry's raw JSON is read twice, once onto the MapInfo and once for its
                    // kind.
                    var json = entry.GetRawText();
                    var map = ScriptableObject.CreateInstance<MapInfo>();
                    // After the fields are filled, the cast on the next line reaches
                    // UnityEngine.Object.name, which MapInfo's own name member hides, so the
                    // object's name becomes the map's name.
                    JsonUtility.FromJsonOverwrite(json, map);
                    ((UnityEngine.Object)map).name = map.name;
                    maps.Add(map);
                    kinds.Add(JsonUtility.FromJson<MapKind>(json).kind);
                }
            Maps = maps.ToArray();
            MapKinds = kinds.ToArray();
            // Settings.maps holds the same array as Maps.
            Settings.maps = Maps;
        }

        /// <summary>The URL with the scheme, host and port of <paramref name="baseUrl"/>; unchanged when either is empty.</summary>
        public static string Rebase(string url, string baseUrl)
        {
            // Null or empty input returns url unchanged, null included.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(baseUrl)) return url;
            // baseUrl must be an absolute URL; new Uri throws UriFormatException otherwise.
            var from = new Uri(baseUrl);
            var to = new UriBuilder(url) { Scheme = from.Scheme, Host = from.Host, Port = from.Port };
            var rebased = to.Uri.AbsoluteUri;
            // AbsoluteUri ends in a slash when the path is empty, so that slash is trimmed unless
            // the input already ended in one. A URL with a real path is returned as rebased.
            return url.EndsWith("/") || to.Path != "/" ? rebased : rebased.TrimEnd('/');
        }

        static void BuildPrefabs(string[] carNames)
        {
            // Explosion must be built before Projectile_ and the mine, which copy its value into
            // their fields.
            Debri = Engine.BuildPrefab(() => Kit.Go("Debri").AddComponent<Rigidbody>().gameObject);
            Explosion = Engine.BuildPrefab(() => Kit.Add<DebriBurst>("Explosion").gameObject);
            Projectile = Projectile_("Projectile");
            ResultRow = Engine.BuildPrefab(() => Kit.Text("PlayerResult", null).gameObject);
            RaceStart = Engine.BuildPrefab(() => Kit.Go("RaceStart"));
            RaceFinish = Engine.BuildPrefab(() =>
            {
                var go = Kit.Go("RaceFinish");
                Kit.Add<FinishBox>("FinishBox", go.transform).finishSnd = Kit.Clip("finish");
                return go;
            });
            Mine = Engine.BuildPrefab(() =>
            {
                var go = Kit.Go("Mine");
                go.AddComponent<Rigidbody>();
                go.AddComponent<SphereCollider>();
                go.AddComponent<AudioSource>();
                // A mine carries PlayerEntity and Player like a bot entity. It takes Explosion
                // both as its projectile's explosion and as its own explosionObj.
                go.AddComponent<PlayerEntity>();
                go.AddComponent<Player>();
                go.AddComponent<mgProjectile>().explosionPrefab = Explosion;
                var mine = go.AddComponent<ExplosiveMine>();
                mine.launchSounds = new[] { Kit.Clip("mineLaunch") };
                mine.hideOnExplodeObjs = new[] { Kit.Go("MineBody", go.transform) };
                mine.explosionObj = Explosion;
                return go;
            });
            Soldier = Engine.BuildPrefab(Soldier_);
            // Collects the rifle and grenade-hand GunControllers added under the soldier's Gun;
            // true includes inactive children.
            Settings.soldierGuns = Soldier.GetComponentsInChildren<GunController>(true);
            PlayerTag = Engine.BuildPrefab(() =>
            {
                var tag = Kit.Go("PlayerInfoTag");
                tag.AddComponent<StatusBarObj>();
                Kit.Text("Nickname", tag.transform);
                return tag;
            });
            // The tag prefab is kept both here and in Settings.
            Settings.playerInfoTagPrefab = PlayerTag;
            Settings.dmgTxtPrefab = Engine.BuildPrefab(() =>
            {
                var dmg = Kit.Text("DmgTxt", null);
                dmg.gameObject.AddComponent<Rigidbody>();
                return dmg.gameObject;
            });
            var cars = new List<GameObject>();
            // In C# 5 and later each iteration has its own name variable, so each lambda builds
            // the car it was made for; carPrefabs keeps the order of art.cars.
            foreach (var name in carNames) cars.Add(Engine.BuildPrefab(() => Car(name)));
            Settings.carPrefabs = cars.ToArray();

            NetPlayer = Engine.BuildPrefab(() =>
            {
                var go = Kit.Go(NetPlayerName);
                go.tag = "Player";
                go.AddComponent<NetworkView>();
                go.AddComponent<Player>();
                go.AddComponent<RecPlayer>();
                go.AddComponent<mgNetPlayer>();
                go.AddComponent<HackOff>();
                go.AddComponent<HackOffSpeed>();
                go.AddComponent<Zalritor.Core.Net.PingPeerReceiver>();
                Kit.Add<MTAvatar>("Avatar", go.transform).slots = new Transform[0];
                return go;
            });
            var registry = ScriptableObject.CreateInstance<NetworkPrefabRegistry>();
            // Sets the registry's private _entries field by name, with one entry mapping
            // NetPlayerName to the NetPlayer prefab. NetPlayer is also registered directly under
            // that name.
            Kit.Set(registry, "_entries", new[] { new NetworkPrefabRegistry.Entry { name = NetPlayerName, prefab = NetPlayer } });
            Engine.RegisterResource(ColyseusBootstrap.PrefabRegistryAsset, registry);
            Engine.RegisterResource(NetPlayerName, NetPlayer);
        }

        /// <summary>
        /// Used for the plain projectile and the grenade; each prefab gets its own Splash object.
        /// </summary>
        static GameObject Projectile_(string name) => Engine.BuildPrefab(() =>
        {
            var go = Kit.Go(name);
            go.tag = "Bullet";
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>();
            var p = go.AddComponent<mgProjectile>();
            p.explosionPrefab = Explosion;
            p.splashPrefab = Kit.Go("Splash");
            return go;
        });

        static GameObject Soldier_()
        {
            var go = Kit.Go("Soldier");
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<TypeTag>().type = PentityType.Soldier;
            var soldier = go.AddComponent<mgSoldier>();
            var gunGo = Kit.Go("Gun", go.transform);
            var gun = gunGo.AddComponent<mgGun>();
            gun.firePoint = Kit.Go("FirePoint", gunGo.transform).transform;
            var rifle = Kit.Add<GunController>("Rifle", gunGo.transform);
            var launcher = Kit.Add<GunController>("GrenadeHand", gunGo.transform);
            // Both controllers fire the plain projectile, not the grenade prefab built below.
            rifle.projectile = launcher.projectile = Projectile.GetComponent<mgProjectile>();
            gun.curGunController = rifle;
            gun.weaponLauncher.projectilePrefab = Projectile;
            soldier.gun = gun;
            var inventory = Kit.Add<GunventoryClient>("Gunventory", go.transform);
            inventory.gunContainer.guns = new[] { rifle, launcher };
            inventory.grenadeAmmoTxt = Kit.Text("Text_GrenadeAmmo", inventory.transform);
            soldier.gunventory = inventory;
            var grenade = Projectile_("Grenade");
            // GrenadeScript is added to the grenade prefab after it is built, so the plain
            // projectile does not have it.
            grenade.AddComponent<GrenadeScript>();
            var thrower = Kit.Add<GrenadeThrower>("GrenadeThrower", go.transform);
            thrower.throwerArmsObj = Kit.Go("Arms", thrower.transform);
            // An empty clip named throwAnim with a length of 0.8 seconds.
            thrower.throwerArmsObj.AddComponent<Animation>().clip = new AnimationClip { name = "throwAnim", length = 0.8f };
            thrower.grenadePrefab = grenade;
            thrower.throwSound = Kit.Clip("throw");
            thrower.myAudioSource = thrower.gameObject.AddComponent<AudioSource>();
            soldier.grenadeThrower = thrower;
            return go;
        }

        /// <summary>A tank: body, wheels and their controller, gun with its fire point, follow camera and the tag over it.</summary>
        static GameObject Car(string name)
        {
            var go = Kit.Go(name);
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<TypeTag>().type = PentityType.Car;
            Kit.Add<SphereCollider>("NetSphere", go.transform);
            var car = go.AddComponent<mgCar>();
            go.AddComponent<SuspensionOffroadCar>();
            var drive = go.AddComponent<OffroadCarController>();
            drive.MotorPower = 400;
            drive.CenterOfMass = Kit.Go("CenterOfMass", go.transform).transform;
            drive.Wheels = new Offroad_Wheel[4];
            // Wheel i sits at x -1.5 for even i and 1.5 for odd i, and at z 2 for the first two
            // and -2 for the rest. Wheels 1 and 2 are therefore the front pair and the only ones
            // that steer.
            for (var i = 0; i < 4; i++)
            {
                var wheel = Kit.Add<WheelCollider>("Wheel" + (i + 1), go.transform);
                wheel.transform.localPosition = new Vector3(i % 2 == 0 ? -1.5f : 1.5f, -0.5f, i < 2 ? 2 : -2);
                drive.Wheels[i] = new Offroad_Wheel { wheelCollider = wheel, Steering = i < 2 };
            }
            go.AddComponent<NetCar>();
            car.carCam = go.AddComponent<CarCam>();
            var gunGo = Kit.Go("Gun", go.transform);
            var gun = gunGo.AddComponent<mgGun>();
            gun.firePoint = Kit.Go("FirePoint", gunGo.transform).transform;
            gun.curGunController = gunGo.AddComponent<GunController>();
            gun.curGunController.projectile = Projectile.GetComponent<mgProjectile>();
            gun.weaponLauncher.projectilePrefab = Projectile;
            gun.pentity = car;
            car.gun = gun;
            // colorRenderers gets a single renderer, the Body child.
            Kit.Set(car, "colorRenderers", new[] { Kit.Add<MeshRenderer>("Body", go.transform) });
            var mount = Kit.Go("TagMount", go.transform);
            // The status bar mount sits 1.5 units above the tank's origin.
            mount.transform.localPosition = new Vector3(0, 1.5f, 0);
            var tag = Kit.Add<StatusBarObj>("PlayerTag", mount.transform);
            Kit.Text("Nickname", tag.transform);
            return go;
        }
    }
}
