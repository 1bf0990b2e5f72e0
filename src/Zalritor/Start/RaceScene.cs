using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalritor.Start
{
    /// <summary>
    /// A race map: GameManagerRace with the start and finish line prefabs, the stoplight with its
    /// lights and flag waver, and the track's path (point 0 is the start and finish), whose points
    /// are added once Paths.Awake has emptied its list. The match manager's room setup reads the
    /// flag manager (a race has no flags) and cars spawn at their team's base, here the grid
    /// behind point 0.
    /// </summary>
    public static class RaceScene
    {
        public const int PathPoints = 16;
        public const float TrackRadius = 200;

        public static void Build(MapInfo map)
        {
            GameAssets.Settings.isSoccarGame = false;
            var gm = MatchScene.Build<GameManagerRace>(out _);
            gm.raceStartObj = GameAssets.RaceStart;
            gm.raceFinishObj = GameAssets.RaceFinish;
            gm.bgResultsRace = Kit.Texture("bgResultsRace");
            gm.lobbyBtnImg = Kit.Texture("lobbyBtn");
            gm.activeStyle = new GUIStyle();
            var bots = Kit.Add<BotManager>("BotManager");
            Kit.Add<FlagManager>("FlagManager");
            foreach (var team in new[] { TeamName.Red, TeamName.Blue })
            {
                var grid = Kit.Add<Base>("Grid-" + team.ToString().ToLower());
                grid.team = team;
                grid.spawnPoint = Kit.Go("SpawnPoint", new Vector3(team == TeamName.Red ? -8 : 8, 2, -15), grid.transform).transform;
                if (team == TeamName.Red) bots.redSpawnTF = grid.spawnPoint; else bots.blueSpawnTF = grid.spawnPoint;
            }

            var light = Kit.Add<Stoplight>("Stoplight");
            light.gameObject.AddComponent<AudioSource>();
            light.redLight = Kit.Add<Light>("Light_Red", light.transform);
            light.yellowLight = Kit.Add<Light>("Light_Yellow", light.transform);
            light.greenLight = Kit.Add<Light>("Light_Green", light.transform);
            light.FlagGirl = Kit.Go("FlagGirl", new Vector3(-4, 0, 9));
            light.FlagGirl.AddComponent<Animation>();
            light.FlagGirlBody = Kit.Go("Body", light.FlagGirl.transform);
            light.FlagStick = Kit.Go("Stick", light.FlagGirl.transform);
            light.snd_ignition = Kit.Clip("ignition");
            light.snd_Count = Kit.Clip("count");
            light.snd_Go = Kit.Clip("go");
            light.snd_Gunshot = Kit.Clip("gunshot");
            gm.stoplight = light;

            var paths = Kit.Add<Paths>("Paths");
            void AddPoints(Scene scene, LoadSceneMode mode)
            {
                SceneManager.sceneLoaded -= AddPoints;
                for (var i = 0; i < PathPoints; i++)
                {
                    var angle = i * 360f / PathPoints;
                    var pos = Quaternion.Euler(0, angle, 0) * new Vector3(TrackRadius, 0, 0) - new Vector3(TrackRadius, 0, 0);
                    paths.addPoint(pos, Quaternion.Euler(0, angle, 0));
                }
            }
            SceneManager.sceneLoaded += AddPoints;
        }
    }
}
