/*
 * Spawns a hosted client on a map and drives the match components around it by sending them the
 * messages the engine would deliver: hearts hit or left far away, the lake's triggers, a
 * re-enabled goal, a mine, grenades, the results screen, the recorder, quality settings and the
 * race stoplight. Frame counts stand in for time, and live objects are counted to tell spawned
 * effects apart.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Zalritor.Start;
using Zalritor.Tests.Harness;
using Object = UnityEngine.Object;

namespace Zalritor.Tests.Components
{
    using Game = Zalritor.Game;

    /// <summary>The maps' small components around a spawned client (physics is inert: contacts are delivered as the engine would).</summary>
    [Collection("Engine")]
    public class MatchComponentsTests
    {
        /// <summary>
        /// Heart is looked up by its full name in the assembly that holds Game and is handled only
        /// as a System.Type from here on.
        /// </summary>
        static readonly System.Type HeartType = typeof(Game).Assembly.GetType("Zalritor.Heart");

        /// <summary>
        /// Counts live objects of one type, for example the bursts, rigidbodies or grenades a step
        /// should have added.
        /// </summary>
        static int Count<T>() where T : Object => Object.FindObjectsOfType<T>().Length;

        [Fact]
        public void AHeartHitByTheClientCountsAKillBurstsAndRespawnsAheadAsDoesAFarHeart()
        {
            using var game = GameHarness.Host();
            var client = Game.s.client;
            var heart = (Component)Object.FindObjectOfType(HeartType);
            var shot = new GameObject("Rocket") { tag = "projectile" };
            // The mgGun's pentity ties the shot to the client's entity, so the kill is credited to
            // the client.
            shot.AddComponent<mgGun>().pentity = client.curEntity;
            heart.SendMessage("OnCollisionEnter", new Collision { collider = shot.AddComponent<SphereCollider>() });
            Engine.Step(2);

            Assert.Equal(1, client.killsWon);
            Assert.Equal(1, Count<DebriBurst>());
            Assert.True(Count<Rigidbody>() > 8); // the burst's chunks
            // The heart that was hit has been replaced, so the test finds it again. The dot
            // product measures how far the new heart lies along the client's forward, and it must
            // be 500 to 1300.
            heart = (Component)Object.FindObjectOfType(HeartType);
            Assert.InRange(Vector3.Dot(heart.transform.position - client.tf.position, client.tf.forward), 500, 1300);

            // A heart moved 5000 away and left for 400 frames is expected to be moved ahead again
            // rather than duplicated, so exactly one heart remains.
            heart.transform.position = new Vector3(5000, 0, 0);
            Engine.Step(400); // alive over 6 s and over 1000 away
            Assert.Single(Object.FindObjectsOfType(HeartType));
            heart = (Component)Object.FindObjectOfType(HeartType);
            Assert.InRange(Vector3.Dot(heart.transform.position - client.tf.position, client.tf.forward), 500, 1300);
        }

        [Fact]
        public void TheLakeSplashesBulletsAndHoldsTheClientCarAtDepth()
        {
            using var game = GameHarness.Host();
            var car = Game.s.client.drivingCar;
            var lake = Object.FindObjectOfType<Lake>();
            var bullet = Object.Instantiate(GameAssets.Projectile, lake.transform.position, Quaternion.identity);
            // One step after the trigger, the splash clone should exist.
            lake.SendMessage("OnTriggerEnter", bullet.GetComponent<Collider>());
            Engine.Step(1);
            Assert.NotNull(GameObject.Find("Splash(Clone)"));

            // The lake reacts to the car's NetSphere collider, not to the car's root.
            var sphere = car.transform.Find("NetSphere").GetComponent<Collider>();
            lake.SendMessage("OnTriggerEnter", sphere);
            // The car is placed deeper than allowed. After three steps it is held at surface minus
            // maxDepth: with a surface at 0 and maxDepth 5 it would sit at -5.
            car.transform.position = new Vector3(120, -20, 0);
            Engine.Step(3);
            Assert.True(car.isInLake);
            Assert.Equal(lake.waterSurfaceTF.position.y - lake.maxDepth, car.tf.position.y);
            Assert.Equal(lake.maxDepth, car.underwaterDepth);
            // A NetSphere under a different Player-tagged parent stands for another car, and its
            // exit or enter must not change the client's isInLake.
            var otherSphere = new GameObject("NetSphere").AddComponent<SphereCollider>(); // another player's car
            otherSphere.transform.parent = new GameObject("OtherCar") { tag = "Player" }.transform;
            lake.SendMessage("OnTriggerExit", otherSphere);
            Assert.True(car.isInLake);
            lake.SendMessage("OnTriggerExit", sphere);
            Assert.False(car.isInLake);
            lake.SendMessage("OnTriggerEnter", otherSphere);
            Assert.False(car.isInLake);
        }

        [Fact]
        public void AGoalReEnabledDuringTheMatchStillShowsTheScore()
        {
            using var game = GameHarness.Host(1);
            Frames.Until(() => Game.s.gameState == GameState.Battle, "the battle");
            var goal = Object.FindObjectOfType<GoalMaterialChange>();
            goal.goalMat.color = Color.red;
            var mat = goal.GetComponent<MeshRenderer>().materials[goal.matIndex];
            // The goal is disabled and enabled again with the material slot taken beforehand, so
            // hitGoal must still recolour that same slot to goalMat's red.
            goal.gameObject.SetActive(false);
            goal.gameObject.SetActive(true);

            SoccarBall.s.hitGoal(TeamName.Blue);
            Assert.Equal(Color.red, mat.color);
        }

        [Fact]
        public void AMineIsABotThatExplodesOnceThenGoes()
        {
            using var game = GameHarness.Host();
            var mine = Object.Instantiate(GameAssets.Mine, Game.s.client.tf.position, Quaternion.identity);
            Engine.Step(1);
            // One step after it spawns, the mine carries a Player marked as a bot whose networkId
            // is ExplosiveMine.projID.
            Assert.Equal(ExplosiveMine.projID, mine.GetComponent<Player>().networkId);
            Assert.True(mine.GetComponent<Player>().isBot);

            // After 10 * 60 + 5 frames one burst exists, and calling explode again adds no second
            // one.
            Engine.Step(10 * 60 + 5);
            Assert.Equal(1, Count<DebriBurst>());
            mine.GetComponent<ExplosiveMine>().explode();
            Engine.Step(1);
            Assert.Equal(1, Count<DebriBurst>());
            Engine.Step(15 * 60 + 5);
            // Unity's overloaded == treats a destroyed object as null, which shows the mine has
            // gone.
            Assert.True(mine == null);
        }

        [Fact]
        public void AGrenadeThrowSpendsAmmoAndThrowsAgainAfterItsCooldown()
        {
            using var game = GameHarness.Host();
            var soldier = Object.Instantiate(GameAssets.Soldier, Game.s.client.tf.position, Quaternion.identity).GetComponent<mgSoldier>();
            Engine.Step(1);
            // Inserting the client into the soldier puts it on foot, so the soldier's thrower and
            // ammo text apply to the client.
            soldier.insertPlayer(Game.s.client, true); // the client on foot
            var thrower = soldier.grenadeThrower;
            var ammo = soldier.gunventory.grenadeAmmoTxt;
            Assert.Equal("5", ammo.text);

            // A throw clears canThrowGrenade at once. The ammo text and the grenade count update
            // within 30 frames.
            thrower.tryThrowGrenade();
            Assert.False(thrower.canThrowGrenade);
            Engine.Step(30);
            Assert.Equal("4", ammo.text);
            Assert.Equal(1, Count<GrenadeScript>());

            // After 60 more frames the cooldown has passed and a second throw goes out.
            Engine.Step(60);
            thrower.tryThrowGrenade();
            Engine.Step(30);
            Assert.Equal("3", ammo.text);
            Assert.Equal(2, Count<GrenadeScript>());
        }

        [Fact]
        public void ResultsShowTheWinnersMessageAndTheButtonLeavesForTheLobby()
        {
            using var game = GameHarness.Host();
            var results = ResultsScreen.s;
            int redWins = 0, ties = 0;
            (results.OnRedWon ??= new UnityEngine.Events.UnityEvent()).AddListener(() => redWins++);
            (results.OnTie ??= new UnityEngine.Events.UnityEvent()).AddListener(() => ties++);

            // With "red" the red text is filled. A second call with "TIE" clears the red text and
            // fills the tie text, and each call fires one event.
            results.ShowResultMsg("red", "RED WINS");
            Assert.Equal("RED WINS", results.resultsMsgTxt_Red.text);
            results.ShowResultMsg("Red", "TIE");
            Assert.Equal("", results.resultsMsgTxt_Red.text);
            Assert.Equal("TIE", results.resultsMsgTxt_Tie.text);
            Assert.Equal((1, 1), (redWins, ties));

            results.returnToLobbyBtn.onClick.Invoke();
            Frames.Until(() => SceneManager.GetActiveScene().name == "Lobby", "the lobby");
        }

        [Fact]
        public void TheRecorderLogsTheClientsSentStateToTheConsole()
        {
            using var game = GameHarness.Host();
            // With recording on, 30 frames should write the client's nickname after a separator
            // and its car position into the admin console.
            GameManager.s.isRecording = true;
            Engine.Step(30);
            var console = Admin.s.consoleTxt.text;
            Assert.Contains("===========" + Game.s.client.nickname, console);
            Assert.Contains("pos: " + Game.s.client.drivingCar.tf.position, console);
        }

        [Fact]
        public void MatchSettingsApplyTheQualityTierAndGraphicsPrefs()
        {
            using var game = GameHarness.Host();
            Engine.Step(2);
            // The expected terrain values come from the tier of the current quality level, with
            // detail distance scaled from 80.
            var tier = WebGLQualityLadder.TierFor(QualitySettings.GetQualityLevel());
            var terrain = Terrain.activeTerrain;
            Assert.Equal(80f * tier.DetailDistanceScale, terrain.detailObjectDistance); // from the authored 80
            Assert.Equal(tier.DrawTreesAndFoliage, terrain.drawTreesAndFoliage);

            // The search includes inactive objects. Switching the toggle off and then on makes the
            // second assignment a real change, so the pref is written as "true".
            var shadows = System.Array.Find(Object.FindObjectsOfType<SetPref>(true), p => p.prefName == "shadows").GetComponent<Toggle>();
            shadows.isOn = false;
            shadows.isOn = true;
            Assert.Equal("true", PlayerPrefs.GetString("shadows"));
        }

        [Fact]
        public void TheStoplightCountsRedYellowGreenThenGoes()
        {
            // On map 2 the stoplight shows red first, then yellow when cCount reaches 2, then
            // green at 3, and it is destroyed afterwards.
            using var game = GameHarness.Host(2);
            var light = Object.FindObjectOfType<Stoplight>();
            Frames.Until(() => light.isActive, "the countdown");
            Assert.True(light.isFlagGirlActive);
            Assert.True(light.redLight.gameObject.activeSelf);
            Frames.Until(() => Stoplight.cCount == 2, "yellow");
            Assert.Equal((false, true), (light.redLight.gameObject.activeSelf, light.yellowLight.gameObject.activeSelf));
            Frames.Until(() => Stoplight.cCount == 3, "green");
            Assert.Equal((false, true), (light.yellowLight.gameObject.activeSelf, light.greenLight.gameObject.activeSelf));
            Frames.Until(() => light == null, "the stoplight gone");
        }
    }
}
