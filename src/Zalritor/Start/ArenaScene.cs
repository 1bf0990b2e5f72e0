/*
 * Builds an arena in code. Build records the mode on the shared settings, sets up the match scene
 * and HUD, and places the two bases facing each other along z. It then hands their spawn points to
 * the bot manager. A flag manager is always added: capture the flag fills it with flags, spots and
 * a marker, while soccar places a ball and two goals instead. The lake and heart are added in both
 * modes. GameAssets must be registered first, since the first line writes GameAssets.Settings and
 * the heart and ball take GameAssets.Explosion.
 */
using UnityEngine;
using Zalritor.MapContent;

namespace Zalritor.Start
{
    /// <summary>
    /// An arena map: the red and blue bases (with their spawn points, fireworks and the paired
    /// base positions the host picks from), and either the two flags with their spots (capture
    /// the flag) or the ball and the goals (soccar, which runs the game's soccar settings). The
    /// arena also holds a lake, a valentine heart and a status marker over the blue flag. A
    /// streamed arena's bases take their meshes from the core player's shared base meshes.
    /// </summary>
    public static class ArenaScene
    {
        public static void Build(MapInfo map, bool soccar)
        {
            // Written to the shared settings object, so the mode stays set after this build until
            // the next Build call overwrites it.
            GameAssets.Settings.isSoccarGame = soccar;
            MatchScene.Build<GameManager>(out var hud);
            var red = Base(TeamName.Red, -150);
            var blue = Base(TeamName.Blue, 150);
            var basePos = Kit.Go("basePos").transform;
            // Each team gets two mirrored positions. Red row 1 is at x -10 and row 2 at x 10 (z
            // -150); blue row 1 is at x 10 and row 2 at x -10 (z 150), turned 180 degrees to face
            // red.
            for (var row = 1; row <= 2; row++)
            {
                Kit.Go("BaseTeam-red-pos" + row, new Vector3(row * 20 - 30, 0, -150), basePos);
                Kit.Go("BaseTeam-blue-pos" + row, new Vector3(30 - row * 20, 0, 150), basePos).transform.rotation = Quaternion.Euler(0, 180, 0);
            }
            // Only streamed arenas give each base a BaseMesh child with SharedBaseMeshBinding;
            // built-in arenas get no binding.
            if (map.EffectiveDelivery == MapDelivery.Streamed)
                foreach (var b in new[] { red, blue }) Kit.Go("BaseMesh", b.transform).AddComponent<SharedBaseMeshBinding>();
            var bots = Kit.Add<BotManager>("BotManager");
            bots.redSpawnTF = red.spawnPoint;
            bots.blueSpawnTF = blue.spawnPoint;

            // Added in both modes; in soccar its flag fields are left unset.
            var flags = Kit.Add<FlagManager>("FlagManager");
            if (soccar) Soccar();
            else
            {
                // Each flag sits 10 units behind its base on the outer side: red at z -160, blue
                // at z 160.
                flags.flagRed = Flag("red", red.transform.position + new Vector3(0, 0, -10));
                flags.flagBlue = Flag("blue", blue.transform.position + new Vector3(0, 0, 10));
                flags.redFlagSpots = new[] { Kit.Go("FlagSpot-red1", new Vector3(-40, 0, -140)).transform, Kit.Go("FlagSpot-red2", new Vector3(40, 0, -140)).transform };
                flags.blueFlagSpots = new[] { Kit.Go("FlagSpot-blue1", new Vector3(-40, 0, 140)).transform, Kit.Go("FlagSpot-blue2", new Vector3(40, 0, 140)).transform };
                MatchScene.Marker("Marker_BlueFlag", hud, flags.flagBlue.transform);
            }

            var lake = Kit.Go("Lake", new Vector3(120, -2, 0));
            lake.AddComponent<BoxCollider>();
            lake.AddComponent<Lake>().waterSurfaceTF = Kit.Go("WaterSurface", lake.transform).transform;
            var heart = Kit.Go("Heart", new Vector3(0, 5, 0));
            heart.AddComponent<Rigidbody>();
            heart.AddComponent<SphereCollider>();
            Kit.Set(Kit.Script(heart, "Zalritor.Heart"), "detonator", GameAssets.Explosion);
        }

        /// <summary>
        /// A base at positive z is turned 180 degrees, so its spawn point at local (0, 2, 10) lands
        /// toward the centre for both teams: world z -140 for red and 140 for blue, 2 units up.
        /// </summary>
        static Base Base(TeamName team, float z)
        {
            var go = Kit.Go("Base-" + team.ToString().ToLower(), new Vector3(0, 0, z));
            if (z > 0) go.transform.rotation = Quaternion.Euler(0, 180, 0);
            var b = go.AddComponent<Base>();
            b.team = team;
            b.spawnPoint = Kit.Go("SpawnPoint", go.transform).transform;
            b.spawnPoint.localPosition = new Vector3(0, 2, 10);
            var fireworks = Kit.Add<FinishBox>("Fireworks", go.transform);
            fireworks.finishSnd = Kit.Clip("fireworks");
            return b;
        }

        static Flag Flag(string team, Vector3 position)
        {
            var flag = Kit.Go("Flag-" + team, position).AddComponent<Flag>();
            flag.teamNameTxt = team;
            return flag;
        }

        static void Soccar()
        {
            var ball = Kit.Go("SoccarBall", new Vector3(0, 3, 0));
            ball.AddComponent<Rigidbody>();
            ball.AddComponent<SphereCollider>();
            ball.AddComponent<AudioSource>();
            ball.AddComponent<mgNetBall>();
            var soccarBall = ball.AddComponent<SoccarBall>();
            soccarBall.explodePrefabs = new[] { GameAssets.Explosion };
            soccarBall.bounceSounds = new[] { Kit.Clip("bounce") };
            foreach (var team in new[] { "red", "blue" })
            {
                // goalZ is read from the SoccarBall just added, so the goals sit at minus and plus
                // that value on z, with red on the negative side like its base.
                var goal = Kit.Go("Goal-" + team, new Vector3(0, 0, team == "red" ? -soccarBall.goalZ : soccarBall.goalZ));
                goal.AddComponent<MeshRenderer>().sharedMaterial = Kit.Material("goal-" + team);
                goal.AddComponent<GoalMaterialChange>().goalMat = Kit.Material("goal-scored");
            }
        }
    }
}
