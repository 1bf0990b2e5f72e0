/*
 * Runs the lobby's smaller pieces through a booted game: the daily XP offer with and without a
 * rewarded ad, buying a map with bucks, joining a scene name with an id, the reticle, music and
 * website controls with the music mood, and the portal hooks with no portal present. Each test
 * owns its GameHarness, and some tests read engine log messages through a temporary callback.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Tests.Harness;
using Zalritor.UI;
using Object = UnityEngine.Object;

namespace Zalritor.Tests.Components
{
    using Game = Zalritor.Game;

    /// <summary>The lobby's small components, as the start places them.</summary>
    [Collection("Engine")]
    public class LobbyComponentsTests
    {
        [Fact]
        public void TheRewardOfferAppearsAfterLoginAndARewardedAdPaysItsXp()
        {
            using var game = GameHarness.AtLoginForm();
            var offer = Object.FindObjectOfType<DailyEarnXP>();
            // It is set before signing in because the test reads loginIsQualified straight after
            // login.
            offer.rewardIntervalHrs = -1; // a fresh account's 0 s since the last login qualifies
            game.PlayAsGuest();

            Assert.True(DailyEarnXP.loginIsQualified);
            Assert.True(offer.openBtn.gameObject.activeSelf);
            Assert.Equal("EARN 5,075 XP", DailyEarnXP.OfferRewardLabel); // level 1: 5000 + 75

            // The first round has no ad to show, so confirming only closes the panel and XP stays
            // at 0.
            offer.openBtn.onClick.Invoke();
            offer.confirmBtn.onClick.Invoke(); // no ad to show: no reward, the panel closes
            Assert.Equal(0, phpLogin.curXP);
            Assert.False(offer.offerRewardPanel.activeSelf);

            // Once a rewarded ad is available, the same two clicks pay the offer's 5,075 XP.
            CrazyGames.PortalAds.ProvideRewardedAd();
            offer.openBtn.onClick.Invoke();
            offer.confirmBtn.onClick.Invoke();
            // XP is saved asynchronously, so the test waits for savingData to clear before it
            // reads curXP.
            Frames.Until(() => !Game.s.savingData, "the XP save");
            Assert.Equal(5075, phpLogin.curXP);
            // After paying, the offer no longer qualifies and hides its button, and the volume
            // ends back at 1 once the ad is over.
            Assert.False(DailyEarnXP.loginIsQualified);
            Assert.False(offer.openBtn.gameObject.activeSelf);
            Assert.Equal(1f, AudioListener.volume);
        }

        [Fact]
        public void BuyingAMapSpendsBucksOwnsItAndEntersIt()
        {
            using var game = GameHarness.Guest();
            Game.s.updateAndSaveClientXP(20000, null); // level 21: 100 + 231 * 5 bucks
            Frames.Until(() => !Game.s.savingData, "the XP save");
            var buy = GameObject.Find("Button_Buy10");
            buy.SetActive(false);
            buy.SetActive(true); // the panel shown again reads the new bucks
            int bucks = ClientData.s.Bucks;
            string map = BuyMapsPanel.s.mapSceneName;

            // The test expects the price of 500 bucks to be taken, item 10 to be owned, chosen map
            // id 2 to be set, and the game to load the scene named by BuyMapsPanel.
            buy.GetComponent<Button>().onClick.Invoke();

            Assert.Equal(bucks - 500, ClientData.s.Bucks);
            Assert.True(ClientData.s.isOwned(10));
            Assert.Equal(2, ClientData.chosenMapID);
            Frames.Until(() => SceneManager.GetActiveScene().name == map, "the map");
        }

        [Fact]
        public void LoadSceneEntersBasePlusIdAndAnUnbuiltSceneIsRefused()
        {
            using var game = GameHarness.SignedOut();
            string error = null;
            // Only the last error message is kept, and the callback is removed in finally so it
            // does not outlive this test when a step throws.
            Application.LogCallback log = (m, s, t) => { if (t == LogType.Error) error = m; };
            Application.logMessageReceived += log;
            try
            {
                // Base name and id are joined into "Lobby10". That scene is not in the build, so
                // an error is logged and the active scene stays Lobby.
                LoadScene.s.loadSceneName("Lobby", 10);
                Engine.Step(40);
            }
            finally { Application.logMessageReceived -= log; }

            Assert.Contains("'Lobby10' is not in the build", error);
            Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void ReticleMusicLinkAndMoodFollowThePlayer()
        {
            using var game = GameHarness.Guest();

            // SetPref writes the choice both to the "reticle" pref and to GameData's preferred
            // reticle.
            GameData.s.GetComponent<SetPref>().Set("Reticle-Cross");
            Assert.Equal("Reticle-Cross", PlayerPrefs.GetString("reticle"));
            Assert.Equal("Reticle-Cross", GameData.s.preferredReticle.name);

            var music = Object.FindObjectOfType<MusicToggle>();
            // Music starts muted (pref 1), and one click unmutes it and enables the AudioSource.
            Assert.Equal(1, PlayerPrefs.GetInt("muteMusic"));
            music.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(0, PlayerPrefs.GetInt("muteMusic"));
            Assert.True(music.GetComponent<AudioSource>().enabled);

            string opened = null;
            // OpenURL is seen only through its log line, and Substring(21) drops the 21 characters
            // of "Application.OpenURL: " to leave the URL.
            Application.LogCallback log = (m, s, t) => { if (m.StartsWith("Application.OpenURL: ")) opened = m.Substring(21); };
            Application.logMessageReceived += log;
            try { GameObject.Find("Button_Website").GetComponent<Button>().onClick.Invoke(); }
            finally { Application.logMessageReceived -= log; }
            Assert.Equal(GameData.s.settings.host, opened);

            // After 40 frames the lobby mixer's valence is expected to track the level divided by
            // 50, so level 10 would give 0.2.
            Engine.Step(40);
            Object.FindObjectOfType<LobbyMusicDirector>().mixer.GetFloat("valence", out var valence);
            Assert.Equal(phpLogin.curLevel / 50f, valence);
        }

        [Fact]
        public void PortalHooksAnswerWithNoPortal()
        {
            using var game = GameHarness.AtLoginForm();
            var poki = Object.FindObjectOfType<Poki>();
            var sdk = PokiUnitySDK.Instance;
            // Each call is followed by a check of the SDK's GameplayActive. Dying stops gameplay,
            // reviving and winning a round restart it with LastHappyTime set to 1, and leaving the
            // room stops it and marks the round finished.
            poki.StartGame();
            Assert.True(sdk.GameplayActive);
            poki.clientDied();
            Assert.False(sdk.GameplayActive);
            poki.clientRevived();
            poki.clientWonRound();
            Assert.True(sdk.GameplayActive);
            Assert.Equal(1f, sdk.LastHappyTime);
            poki.leaveRoom();
            Assert.False(sdk.GameplayActive);
            Assert.True(poki.finishedRound);
            AudioListener.volume = 0.5f;
            poki.RequestAd(); // the break ends at once with no ad: the sound comes back
            Assert.Equal(1f, AudioListener.volume);

            // With no portal account, the portal login leaves the player signed out on the "login"
            // screen.
            phpLogin.s.startPortalLogin("Someone"); // nobody is signed in to the portal
            Engine.Step(30);
            Assert.False(phpLogin.logged);
            Assert.Equal("login", phpLogin.s.guiMode);
        }
    }
}
